using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BraroNo;

/// <summary>
/// Erreur de téléchargement dont <see cref="Raison"/> dit QUOI faire à l'utilisateur — un fichier
/// absent du serveur et une session Discord périmée n'appellent pas la même réponse.
/// </summary>
public sealed class EchecTelechargement : IOException
{
    public RaisonEchec Raison { get; }
    public EchecTelechargement(string message, RaisonEchec raison, Exception? interne) : base(message, interne) => Raison = raison;
}

/// <summary>
/// Téléchargement des packs et du profil unique depuis le serveur.
///
/// Un pack est un zip unique publié sous <c>{domaine}/INSTALL/{botIdName}/{palier}/{botIdName}-{palier}.zip</c>.
/// On essaie le domaine principal puis le domaine de secours ; l'intégrité de l'archive est vérifiée à
/// l'ouverture (<see cref="VerifierArchive"/>) et sa complétude à la longueur annoncée.
/// </summary>
public static class DownloadService
{
    private const int EssaisMax = 4;

    /// <summary>Chemin du pack : <c>/INSTALL/{botIdName}/{palier}/{botIdName}-{palier}.zip</c>.</summary>
    public static string UrlPack(string domaine, string botIdName, string palier)
        => $"{domaine}/INSTALL/{botIdName}/{palier}/{botIdName}-{palier}.zip";

    /// <summary>Nom de fichier du profil unique.</summary>
    public const string NomProfilUnique = "Team-Altatia-Bot.zip";

    /// <summary>URL du profil unique, publié sous <c>{domaine}/PROFIL/</c>.</summary>
    public static string UrlProfilUnique(string domaine)
        => domaine + "/PROFIL/" + Uri.EscapeDataString(NomProfilUnique);

    public static Task<string> TelechargerPack(string domainePrincipal, string domaineSecours, string botIdName, string palier, string dossierDestination, IProgress<Progression> progression, CancellationToken ct)
        => TelechargerFichier(domainePrincipal, domaineSecours, $"{botIdName}-{palier}.zip",
                              domaine => UrlPack(domaine, botIdName, palier),
                              dossierDestination, progression, ct);

    public static Task<string> TelechargerProfilUnique(string domainePrincipal, string domaineSecours, string dossierDestination, IProgress<Progression> progression, CancellationToken ct)
        => TelechargerFichier(domainePrincipal, domaineSecours, NomProfilUnique, UrlProfilUnique,
                              dossierDestination, progression, ct);

    /// <summary>
    /// Cœur commun des deux téléchargements : essai sur le domaine principal, repli sur le secours.
    /// Sur coupure réseau, jusqu'à <see cref="EssaisMax"/> tentatives par domaine, le fichier partiel
    /// étant effacé avant chaque nouvel essai. En cas d'échec final, l'erreur dit s'il s'agit d'un accès
    /// refusé, d'un fichier introuvable ou d'un serveur injoignable.
    /// </summary>
    private static async Task<string> TelechargerFichier(
        string domainePrincipal, string domaineSecours, string nomFichier,
        Func<string, string> urlPourDomaine,
        string dossierDestination, IProgress<Progression> progression, CancellationToken ct)
    {
        string cheminDestination = Path.Combine(dossierDestination, nomFichier);
        Directory.CreateDirectory(dossierDestination);

        Exception? dernierProbleme = null;
        HttpStatusCode? statutRetenu = null; // le plus explicite vu aux essais (403 > 404)
        foreach (string domaine in new[] { domainePrincipal, domaineSecours })
        {
            try
            {
                // No exit condition here: the loop ends by returning, by a non-retryable
                // exception, or on the last attempt, when the filter no longer matches and the
                // exception leaves the loop.
                for (int essai = 1; ; essai++)
                {
                    try
                    {
                        await TelechargerDepuis(urlPourDomaine(domaine), cheminDestination, progression, ct);
                        VerifierArchive(cheminDestination);
                        return cheminDestination;
                    }
                    catch (Exception ex) when (essai < EssaisMax && !ct.IsCancellationRequested && EstCoupure(ex))
                    {
                        // Le réseau a lâché en plein transfert : on efface le fichier partiel, on patiente,
                        // puis on refait le téléchargement depuis le début.
                        JournalService.Ecrire($"Telechargement {nomFichier} — coupure ({ex.GetType().Name} : {ex.Message}) — nouvel essai {essai + 1}/{EssaisMax}.");
                        // Resets the displayed progress to indeterminate before restarting from
                        // zero bytes.
                        progression.Report(new Progression(0, false, 0));
                        try { File.Delete(cheminDestination); } catch { }
                        // Uses the caller's token, so a cancellation during the pause throws out
                        // instead of retrying.
                        await Task.Delay(2000, ct);
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                dernierProbleme = ex;
                JournalService.Ecrire($"Telechargement {nomFichier} — tentative {(domaine == domainePrincipal ? "1 (principal)" : "2 (secours)")} — code {(ex.StatusCode is { } code ? ((int)code).ToString() : "aucun")} — {ex.Message}");
                // The first status seen is kept, but a later 403 always replaces it, so a 404 on
                // the main domain and a 403 on the fallback report an expired session.
                if (ex.StatusCode is { } s && (statutRetenu is null || s == HttpStatusCode.Forbidden))
                    statutRetenu = s; // un 403 prime sur le statut déjà retenu
            }
            // A cancellation by the caller goes out as it is, without trying the backup domain.
            catch (Exception ex) when (!ct.IsCancellationRequested) { dernierProbleme = ex; }
        }

        // Aucune reprise : un zip partiel ne vaudrait rien, on nettoie.
        try { if (File.Exists(cheminDestination)) File.Delete(cheminDestination); } catch { }

        // With no status recorded, for example when both domains failed on network cuts, the error
        // is reported as an unreachable server.
        throw statutRetenu switch
        {
            HttpStatusCode.Forbidden => new EchecTelechargement($"Accès refusé pour {nomFichier}. Votre session de téléchargement a expiré : reconnectez-vous avec Discord, puis relancez.", RaisonEchec.AccesRefuse, dernierProbleme),
            HttpStatusCode.NotFound  => new EchecTelechargement($"{nomFichier} n'est pas disponible sur le serveur — ce pack n'a pas encore été mis en ligne. Ce n'est pas un problème de votre côté.", RaisonEchec.Introuvable, dernierProbleme),
            // Serveur hors d'atteinte ou connexion coupée en plein transfert : le message porte le type de
            // l'exception.
            _ => new EchecTelechargement($"Serveur injoignable pour {nomFichier} — {dernierProbleme?.GetType().Name}{(dernierProbleme?.Message is { Length: > 0 } m ? " : " + m : "")}. Vérifiez votre connexion internet, puis relancez.", RaisonEchec.Injoignable, dernierProbleme),
        };
    }

    /// <summary>Vrai pour une coupure du réseau EN COURS de téléchargement — l'unique cas où réessayer a
    /// du sens ; une réponse HTTP d'erreur (403/404…) est une décision du serveur, on n'insiste pas.</summary>
    private static bool EstCoupure(Exception ex) =>
        ex is IOException or InvalidDataException or OperationCanceledException
        || (ex is HttpRequestException hre && hre.StatusCode is null);

    /// <summary>Garantie d'ouvrir l'archive reçue (<see cref="ZipFile.OpenRead"/>) — un fichier tronqué
    /// ou altéré n'arrive plus jusqu'à l'extraction.</summary>
    private static void VerifierArchive(string chemin)
    {
        if (!chemin.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) return; // pas une archive
        try
        {
            using var zip = ZipFile.OpenRead(chemin);
            // Reading the entry count forces the central directory to be parsed, which is where a
            // truncated zip shows up.
            _ = zip.Entries.Count;
        }
        catch (InvalidDataException ex)
        {
            // Rethrown as IOException so the caller's filter treats a corrupt archive as a cut and
            // downloads again.
            throw new IOException($"fichier reçu incomplet ou corrompu ({new FileInfo(chemin).Length / (1024 * 1024)} Mo) : {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Télécharge l'URL avec détection de fin de fichier (ContentLength) — un fichier tronqué du
    /// serveur n'est plus accepté silencieusement comme un succès.
    /// </summary>
    private static async Task TelechargerDepuis(string url, string cheminDestination, IProgress<Progression> progression, CancellationToken ct)
    {
        // No overall timeout, because large packs can take a long time; stalls are caught by the
        // silence timer instead.
        using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var reponse = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        reponse.EnsureSuccessStatusCode();

        long? tailleTotale = reponse.Content.Headers.ContentLength;
        using var flux = await reponse.Content.ReadAsStreamAsync(ct);
        using var fichier = new FileStream(cheminDestination, FileMode.Create, FileAccess.Write);

        byte[] tampon = new byte[81920];
        long recu = 0;
        int dernierPourcentage = -1;
        var dernierEnvoi = Stopwatch.StartNew(); // progression indéterminée : au plus 4 envois/s
        // Two minutes without any received data cancels the read; each chunk pushes the deadline
        // back.
        using var silence = new CancellationTokenSource(TimeSpan.FromMinutes(2)); // flux muet : coupé, pas pendu
        using var combine = CancellationTokenSource.CreateLinkedTokenSource(ct, silence.Token);
        int lu;
        while ((lu = await flux.ReadAsync(tampon, combine.Token)) > 0)
        {
            silence.CancelAfter(TimeSpan.FromMinutes(2)); // toujours du mouvement : la trêve recommence
            // The write uses only the caller's token, so the silence timer never interrupts a
            // write in progress.
            await fichier.WriteAsync(tampon.AsMemory(0, lu), ct);
            recu += lu;

            if (tailleTotale is > 0)
            {
                // Progression déterminée : on n'envoie que les pourcentages entiers qui CHANGENT — pas
                // un message à chaque lecture réseau.
                int pourcentage = (int)(recu * 100 / tailleTotale.Value);
                if (pourcentage != dernierPourcentage)
                {
                    dernierPourcentage = pourcentage;
                    progression.Report(new Progression(pourcentage, true, recu));
                }
            }
            else if (dernierEnvoi.ElapsedMilliseconds >= 250)
            {
                dernierEnvoi.Restart();
                progression.Report(new Progression(0, false, recu)); // Content-Length absent → indéterminé
            }
        }

        // The stream can end cleanly before the announced length; this turns a short body into an
        // IOException, which is retried.
        if (tailleTotale is > 0 && recu != tailleTotale.Value)
            throw new IOException($"telechargement interrompu : {recu / (1024 * 1024)} Mo recus sur {tailleTotale.Value / (1024 * 1024)} Mo.");

        // This final report is sent even when the last percentage was already 100, so the byte
        // count always reflects the finished file.
        progression.Report(tailleTotale is > 0
            ? new Progression(100, true, recu) // fin signalée : barre pleine, compteur = octets du zip
            : new Progression(0, false, recu)); // pas de ContentLength : progression indéterminée, octets finaux
    }

    /// <summary>
    /// Progression du téléchargement. <paramref name="Pourcentage"/> n'a de sens que si
    /// <paramref name="Determinee"/> : sans ContentLength, seul <paramref name="OctetsRecus"/> est
    /// renseigné.
    /// </summary>
    public record Progression(int Pourcentage, bool Determinee, long OctetsRecus);
}
