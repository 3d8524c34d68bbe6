using System.IO;

namespace BraroNo;

/// <summary>
/// Comprend ce qu'il y a dans le dossier Sounds du lanceur.
/// Le copilote met sonsDir tout seul : sa réponse n'a pas la même forme selon
/// la version, et quand son dossier de sons ne se trouve pas il retombe
/// silencieusement sur le dossier Sounds du jeu. Ce service retrouve les packs
/// déployés et fait le ménage avant une installation.
/// </summary>
public static class SonsInstallesService
{
    internal static readonly string[] Bots = { "JEANBOT", "SYNTHIA", "VIRGIL" };
    internal static readonly string[] Rangs = { "DEMO", "LITE", "STANDARD", "PREMIUM" };

    /// <summary>
    /// Looked up with an indexer in Detecter, so every entry of Bots must have a name here or
    /// detection throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, string> NomsLisibles = new(StringComparer.OrdinalIgnoreCase)
    {
        { "JEANBOT", "Altatia-Bot" }, { "SYNTHIA", "Synthia" }, { "VIRGIL", "Virgil" },
    };

    /// <summary>Où le copilote range les voix de ce client.</summary>
    public static string DossierSons(string dossierInstallation) =>
        DiagnosticService.DossierSonsDeclare(dossierInstallation)
            ?? Path.Combine(dossierInstallation, "Sounds");

    /// <summary>Les packs effectivement déployés, avec leur nom lisible.</summary>
    public static List<PackInstalle> Detecter(string dossierSons)
    {
        // Keyed on "BOT|RANG" case-insensitively, so the two layouts of one pack collapse into a
        // single entry.
        var trouves = new Dictionary<string, PackInstalle>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(dossierSons) || !Directory.Exists(dossierSons))
        {
            return new List<PackInstalle>();
        }

        foreach (var bot in Bots)
        {
            foreach (var rang in Rangs)
            {
                // le copilote accepte les deux organisations
                foreach (var dossier in new[] { Path.Combine(dossierSons, bot, rang), Path.Combine(dossierSons, rang, bot) })
                {
                    // A folder that exists but holds no file anywhere below it does not count as a
                    // deployed pack.
                    if (!Directory.Exists(dossier) || !ContientDesSons(dossier))
                    {
                        continue;
                    }

                    var cle = $"{bot}|{rang}";
                    var date = Directory.GetLastWriteTime(dossier);
                    // When both BOT/RANG and RANG/BOT hold files, the folder with the later write
                    // time wins, matching the rule on PackInstalle.Date.
                    if (!trouves.TryGetValue(cle, out var existant) || existant.Date < date)
                    {
                        trouves[cle] = new PackInstalle(bot, rang, $"{NomsLisibles[bot]} {rang}", date);
                    }
                }
            }
        }

        // Ranks sort by their position in Rangs, not alphabetically: DEMO, LITE, STANDARD,
        // PREMIUM.
        return trouves.Values
            .OrderBy(p => p.Bot, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => Array.IndexOf(Rangs, p.Rang))
            .ToList();
    }

    /// <summary>
    /// Avant le déploiement, on retire les dossiers de niveaux déjà posés pour ce bot.
    /// Sans ça, repasser de Demo à Premium garde les anciennes voix : le copilote
    /// les met dans sa liste de poses et on entend les niveaux mélangés.
    /// Le rang demandé est retiré lui aussi : il se réinstalle juste après.
    /// </summary>
    public static int NettoyerAvantInstallation(string dossierSons, string bot, string rang)
    {
        if (string.IsNullOrWhiteSpace(dossierSons) || !Directory.Exists(dossierSons))
        {
            return 0;
        }

        // An unknown bot or rank deletes nothing, so an arbitrary string can never be combined
        // into a path to remove.
        if (!Bots.Contains(bot, StringComparer.OrdinalIgnoreCase) ||
            !Rangs.Contains(rang, StringComparer.OrdinalIgnoreCase))
        {
            return 0;
        }

        var retires = 0;
        // Every rank is cleared in the RANG/BOT layout, including the one being installed, because
        // all of them are redeployed or obsolete.
        foreach (var autre in Rangs)
        {
            // racine/RANG/BOT
            var parRang = Path.Combine(dossierSons, autre);
            var dossier = Path.Combine(parRang, bot);
            if (!Directory.Exists(dossier))
            {
                continue;
            }

            retires += Supprimer(dossier);
            // Only the rank folder left empty is removed, so other bots sharing that rank folder
            // keep their voices.
            RetirerSiVide(parRang);
        }

        // In the BOT/RANG layout every rank of this bot is removed as well.
        foreach (var autre in Rangs)
            retires += Supprimer(Path.Combine(dossierSons, bot, autre));
        return retires;
    }

    private static bool ContientDesSons(string dossier)
    {
        try
        {
            // Any access error counts as "no sounds", which makes Detecter skip the folder rather
            // than fail.
            return Directory.EnumerateFiles(dossier, "*", SearchOption.AllDirectories).Any();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Retire un dossier et ce qu'il contient. On ne dramatise pas s'il résiste.</summary>
    private static int Supprimer(string dossier)
    {
        if (!Directory.Exists(dossier))
        {
            return 0;
        }

        int taille;
        try
        {
            // Counted before deletion, so the figure reflects files present even if Delete then
            // fails; in that case 0 is returned instead.
            taille = Directory.GetFiles(dossier, "*", SearchOption.AllDirectories).Length;
            Directory.Delete(dossier, true);
        }
        catch (Exception ex)
        {
            JournalService.Ecrire($"  ménage : {dossier} n'a pas pu être retiré — {ex.Message}");
            // A failed removal is logged and ignored, so installation goes on with the old files
            // in place.
            return 0;
        }

        JournalService.Ecrire($"  ménage : {taille} ancien(s) fichier(s) retiré(s) de {dossier}");
        return taille;
    }

    private static void RetirerSiVide(string dossier)
    {
        try
        {
            if (Directory.Exists(dossier) && !Directory.EnumerateFileSystemEntries(dossier).Any())
            {
                Directory.Delete(dossier);
            }
        }
        catch
        {
            // reste en place, ce n'est pas grave
        }
    }

    /// <summary>
    /// Un pack déployé. <c>Date</c> départage les deux organisations : on garde
    /// le dossier le plus récent.
    /// </summary>
    public record PackInstalle(string Bot, string Rang, string NomAffiche, DateTime Date);
}
