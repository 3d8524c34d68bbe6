using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BraroNo;

/// <summary>
/// Connexion par session Discord du helper.
///
/// En bref : on génère un identifiant de session (<see cref="GenererSessionId"/>), on ouvre le navigateur
/// sur <c>{domaine}/auth.php?action=login&amp;setup_session={id}</c>, puis on sonde
/// <c>check_tier.php?session=…</c>. Quand l'utilisateur s'est connecté avec Discord, le serveur répond
/// <c>SUCCESS|{DiscordId}|{liste des droits}</c>. Cette classe ne touche aucun élément d'interface.
/// </summary>
public static class DiscordAuthService
{
    /// <summary>URL d'invitation affichée sur l'écran "Accès restreint".</summary>
    public const string InvitationDiscord = "https://discord.gg/invitation-exemple";

    /// <summary>
    /// Identifiant de session pour le sondage — <c>ddHHmmss-N</c>, N fait de 16 octets tirés au hasard
    /// (en hexadécimal), que personne ne peut deviner pour lire la session d'un autre.
    /// </summary>
    public static string GenererSessionId()
        => DateTime.Now.ToString("ddHHmmss") + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>URL d'ouverture du navigateur : <c>{domaine}/auth.php?action=login&amp;setup_session={sessionId}</c>.</summary>
    public static string UrlConnexion(string domaine, string sessionId)
        => $"{domaine}/auth.php?action=login&setup_session={sessionId}";

    /// <summary>
    /// Confie l'URL de connexion au navigateur par défaut.
    ///
    /// Quand l'outil tourne en administrateur, on essaie de lancer le navigateur avec des droits
    /// ordinaires : d'abord <c>runas /trustlevel</c>, puis <c>explorer.exe</c>. Le lancement élevé par
    /// <c>UseShellExecute</c> reste le dernier recours pour garantir une page ouverte.
    /// </summary>
    public static void OuvrirNavigateur(string url)
    {
        if (!EstEleve())
        {
            // Outil démarré sans élévation : UseShellExecute suffit, le navigateur hérite de ses droits.
            Essayer("navigateur par défaut", () => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
            return;
        }

        // The URL goes inside a quoted cmd start command; the empty quoted title keeps start from
        // taking the quoted URL as the window title.
        if (Essayer("runas /trustlevel", () => Process.Start(new ProcessStartInfo("runas.exe")
              {
                  UseShellExecute = false,
                  CreateNoWindow = true,
                  // 0x20000 = niveau de confiance « utilisateur de base ».
                  ArgumentList = { "/trustlevel:0x20000", $"cmd /c start \"\" \"{url}\"" }
              })))
        {
            return;
        }

        // explorer.exe ouvre l'URL avec les droits de la session utilisateur.
        if (Essayer("explorer.exe", () => Process.Start(new ProcessStartInfo("explorer.exe")
              {
                  UseShellExecute = false,
                  ArgumentList = { url }
              })))
        {
            return;
        }

        // Dernier recours, élevé — on préfère une fenêtre mal placée à une fenêtre pas ouverte.
        Essayer("navigateur élevé (dernier recours)", () => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
    }

    private static bool EstEleve()
    {
        try
        {
            using WindowsIdentity id = WindowsIdentity.GetCurrent();
            // Tests membership of the Administrator role for the current token.
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // If the identity cannot be read, the tool is treated as not elevated and takes the
            // plain shell launch.
            return false;
        }
    }

    /// <summary>Tente un lancement, consigne la tentative, avale l'échec (c'est un repli, pas une erreur).</summary>
    private static bool Essayer(string nom, Func<Process?> action)
    {
        try
        {
            // Success means only that Process.Start did not throw; a launcher that starts and then
            // fails to open the page still counts as opened and stops the fallback chain.
            action();
            JournalService.Ecrire($"  navigateur : lancé via {nom}.");
            return true;
        }
        catch (Exception ex)
        {
            JournalService.Ecrire($"  navigateur : {nom} a échoué — {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Sonde <c>check_tier.php?session=...</c> et extrait l'identifiant Discord ainsi que la liste
    /// brute des droits. Renvoie un <see cref="SondageAuth"/> : quand le serveur ne répond pas (erreur
    /// réseau, HTTP non-2xx) ou répond autre chose qu'un succès, le diagnostic dit pourquoi.
    ///
    /// Format attendu : <c>SUCCESS|{DiscordId}|{liste des droits}</c>.
    /// </summary>
    public static async Task<SondageAuth> SonderAuthentification(string domaine, string sessionId, HttpClient client)
    {
        string url = $"{domaine}/check_tier.php?{OptionsLigneDeCommande.ParametreCle}session={sessionId}";
        try
        {
            // Each poll gets its own four-second limit regardless of the client's timeout, so a
            // slow server yields a diagnostic instead of holding up the polling loop.
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(4000));
            HttpResponseMessage reponse = await client.GetAsync(url, cts.Token);
            string corps = (await reponse.Content.ReadAsStringAsync(cts.Token)).Trim();

            if (!reponse.IsSuccessStatusCode)
                return new SondageAuth(null, $"HTTP {(int)reponse.StatusCode} sur {url} — corps : {Tronque(corps)}");
            if (!corps.StartsWith("SUCCESS|", StringComparison.Ordinal))
                return new SondageAuth(null, $"Réponse du serveur : {Tronque(corps)}");

            // The eight characters skipped are exactly the "SUCCESS|" prefix checked just above;
            // changing the prefix means changing this offset too.
            string suite = corps[8..];              // sans le préfixe "SUCCESS|"
            int separateur = suite.IndexOf('|');
            if (separateur < 0)
                return new SondageAuth(null, $"SUCCESS sans séparateur exploitable : {Tronque(corps)}");

            string discordId = suite[..separateur].Trim();
            // Everything after the first separator is kept raw, including further '|' characters,
            // so a rights list that itself contains '|' stays whole.
            string listeBrute = suite[(separateur + 1)..];
            if (discordId.Length == 0)
                return new SondageAuth(null, $"SUCCESS sans identifiant Discord : {Tronque(corps)}");

            return new SondageAuth(new ResultatAuth(discordId, listeBrute), "ok");
        }
        catch (Exception ex)
        {
            // Any exception, including the timeout cancellation, becomes a diagnostic; this method
            // never throws to the caller.
            return new SondageAuth(null, $"Erreur réseau sur {url} : {ex.GetType().Name} — {ex.Message}");
        }
    }

    /// <summary>
    /// Keeps diagnostics to 200 characters plus an ellipsis so a large HTML error page does not
    /// flood the log.
    /// </summary>
    private static string Tronque(string s) => s.Length <= 200 ? s : s[..200] + "…";

    /// <summary>
    /// Écrit l'identifiant Discord dans <c>discord_id.txt</c>, en UTF-8 sans BOM.
    /// </summary>
    public static string EcrireIdentifiantLocal(string dossierApp, string discordId)
    {
        // Refuses to overwrite the file with an empty ID; the check runs before the directory is
        // created, so nothing is touched on failure.
        if (string.IsNullOrWhiteSpace(discordId))
            throw new InvalidOperationException("Identifiant Discord vide : rien n'a été écrit dans discord_id.txt.");

        string chemin = Path.Combine(dossierApp, "discord_id.txt");
        Directory.CreateDirectory(dossierApp);
        // Trimmed before writing, so the file holds the bare ID with no BOM or surrounding
        // whitespace for whatever reads it back.
        File.WriteAllText(chemin, discordId.Trim(), new UTF8Encoding(false));
        return chemin;
    }

    /// <summary>
    /// Décide si l'entrée <c>{nomBot}:{palier}</c> figure dans la liste brute renvoyée par
    /// <c>check_tier.php</c>. Comparaison insensible à la casse ; la forme <c>ALTATIA-BOT</c> est ramenée
    /// à <c>JEANBOT</c> avant la recherche.
    /// </summary>
    public static bool ADroitAuPalier(string listeBrute, string nomBot, string palier)
    {
        // Both sides are upper-cased before the ALTATIA-BOT replacement, so the replacement
        // matches regardless of the casing the server sent.
        string normalisee = listeBrute.ToUpperInvariant().Replace("ALTATIA-BOT", "JEANBOT", StringComparison.Ordinal);
        string cle = nomBot.ToUpperInvariant() + ":" + palier.ToUpperInvariant();
        // This is a substring test, not a split on entries: a key that is a prefix of another
        // entry, such as a tier name that begins another tier name, also matches.
        return normalisee.Contains(cle, StringComparison.Ordinal);
    }

    /// <summary>Résultat du sondage réussi (<c>SUCCESS|...</c>).</summary>
    public record ResultatAuth(string DiscordId, string ListeBrute);

    /// <summary>
    /// Résultat d'un sondage : soit le succès (<see cref="Resultat"/>), soit la raison du silence
    /// (<see cref="Diagnostic"/>) — toujours restituée à l'appelant, jamais avalée.
    /// </summary>
    public record SondageAuth(ResultatAuth? Resultat, string Diagnostic);
}
