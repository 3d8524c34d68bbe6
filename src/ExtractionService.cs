using System.IO.Compression;

namespace BraroNo;

/// <summary>
/// Déploie un paquet ZIP par-dessus une installation Altatia-Bot existante.
/// Le ZIP est extrait dans un répertoire temporaire unique (GUID). Quand
/// l'archive ne contient qu'un seul dossier racine, ce dossier sert de source.
/// </summary>
public static class ExtractionService
{
    /// <summary>
    /// Nom de la sauvegarde du profil courant dans le dossier Profiles.
    /// </summary>
    private const string NomSauvegarde = "Sauvegarde de commande-Profile.vap";
    private const string NomTampon = "Sauvegarde_temp_AltatiaBot.vap";

    /// <param name="dossierSons">
    /// Bibliothèque de sons partagée du HUB. Sans valeur, les sons vont dans
    /// le dossier Sounds de VoiceAttack.
    /// </param>
    public static ResultatExtraction Deployer(string cheminZip, string dossierApp,
        string dossierBureauCible, string? dossierSons = null)
    {
        // A shortened GUID of eight hex characters keeps the folder name unique per run.
        var temp = Path.Combine(Path.GetTempPath(), "jb_deploy_temp_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(temp);

        // Sauvegarde nominative du profil courant, conservée de côté
        // le temps du déploiement puis restaurée pour ne jamais se mélanger
        // avec le preset fraîchement installé.
        string sauvegarde = Path.Combine(dossierApp, "Profiles", NomSauvegarde);
        // The buffer sits in the same Profiles folder the package is copied into. Moving the
        // backup aside means a backup file shipped in the package cannot overwrite the user's own.
        string tampon = Path.Combine(dossierApp, "Profiles", NomTampon);
        // Première sauvegarde seulement : si le tampon existe déjà, il n'est
        // pas remplacé avant la restauration.
        if (File.Exists(sauvegarde) && !File.Exists(tampon)) File.Move(sauvegarde, tampon);
        // This is also true when a buffer file was left by an earlier interrupted run, since the
        // buffer is never replaced before restoration.
        bool aSauvegarde = File.Exists(tampon);

        try
        {
            // Extraction du ZIP dans le dossier temporaire unique.
            ZipFile.ExtractToDirectory(cheminZip, temp);

            // Dossier racine préféré à l'archive quand l'archive ne
            // contient qu'un seul dossier.
            string[] racine = Directory.GetFileSystemEntries(temp);
            // Only a lone directory is unwrapped. An archive holding a single file keeps the
            // temporary folder as its source.
            string source = racine.Length == 1 && Directory.Exists(racine[0])
                ? racine[0]
                : temp;

            // 1. Sons : vers la bibliothèque partagée, sinon vers le dossier
            //    Sounds de VoiceAttack. Les sons déjà installés du même paquet
            //    sont nettoyés avant la copie.
            int nbSons = 0;
            string sons = Path.Combine(source, "Sounds");
            // An empty or whitespace shared path counts as absent and falls back to the app's
            // Sounds folder.
            string cibleSons = string.IsNullOrWhiteSpace(dossierSons)
                ? Path.Combine(dossierApp, "Sounds")
                : dossierSons;
            if (Directory.Exists(sons))
            {
                // Cleanup uses only the first directory at each of the two levels under Sounds as
                // the package identity. Without a second level, nothing is cleaned before copying.
                string? niveau1 = Directory.GetDirectories(sons).FirstOrDefault();
                if (niveau1 != null)
                {
                    string? niveau2 = Directory.GetDirectories(niveau1).FirstOrDefault();
                    if (niveau2 != null)
                        SonsInstallesService.NettoyerAvantInstallation(cibleSons,
                            Path.GetFileName(niveau1), Path.GetFileName(niveau2));
                }
                nbSons = CopierRecursif(sons, cibleSons);
            }

            // 2. Profils / presets : vers %APPDATA%\Profiles
            int nbProfils = 0;
            string profils = Path.Combine(source, "Profiles");
            if (Directory.Exists(profils))
                nbProfils = CopierRecursif(profils, Path.Combine(dossierApp, "Profiles"));

            // 3. Contenu destiné au bureau : tout le reste à la racine du
            //    paquet, sauf les deux dossiers déjà traités plus haut.
            string? cheminBureau = null;
            // Names are matched case-insensitively, so "sounds" or "PROFILES" are also kept off
            // the Desktop.
            List<string> aCopier = Directory.GetFileSystemEntries(source)
                .Where(e => !string.Equals(Path.GetFileName(e), "Sounds", StringComparison.OrdinalIgnoreCase))
                .Where(e => !string.Equals(Path.GetFileName(e), "Profiles", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Seul le paquet Team-Altatia-Bot (ou le mode démo) place aussi ses
            // profils *.vap sur le Bureau.
            if (OptionsLigneDeCommande.ModeDemo
                || string.Equals(Path.GetFileName(cheminZip), DownloadService.NomProfilUnique,
                       StringComparison.OrdinalIgnoreCase))
            {
                // These .vap files are copied to both the Profiles folder and the Desktop. Only
                // top-level files are taken, not subfolders.
                if (Directory.Exists(profils))
                    aCopier.AddRange(Directory.GetFiles(profils, "*.vap"));
            }

            // Ancienne documentation retirée avant de provisionner le Bureau.
            NettoyerDocumentation(dossierBureauCible);

            // With nothing to copy, the Desktop folder is not created, and the result reports
            // null.
            if (aCopier.Count > 0)
            {
                Directory.CreateDirectory(dossierBureauCible);
                foreach (string chemin in aCopier)
                {
                    string cible = Path.Combine(dossierBureauCible, Path.GetFileName(chemin));
                    // Subfolders are merged into existing ones, and files of the same name are
                    // overwritten.
                    if (Directory.Exists(chemin)) CopierRecursif(chemin, cible);
                    else File.Copy(chemin, cible, overwrite: true);
                }
                cheminBureau = dossierBureauCible;
                // The adjustment is applied only after the Desktop content has been written.
                ResolutionMobiGlassService.Adapter(dossierBureauCible);
            }

            return new ResultatExtraction(nbSons, nbProfils, cheminBureau, aSauvegarde);
        }
        finally
        {
            // Restauration de la sauvegarde du profil courant sous son
            // nom d'origine, quoi qu'il se passe ensuite.
            if (File.Exists(tampon))
            {
                // The Profiles folder may never have been created if extraction failed early, so
                // it is created before the move.
                Directory.CreateDirectory(Path.GetDirectoryName(sauvegarde)!);
                // Overwrite replaces any file of the backup name installed by the package, so the
                // user's backup always wins.
                File.Move(tampon, sauvegarde, overwrite: true);
            }

            // This runs after the restoration, so the temporary folder is removed whether
            // deployment succeeded or threw.
            Directory.Delete(temp, recursive: true);
        }
    }

    /// <summary>
    /// Retire les anciens éléments du dossier Documentation copiés sur le
    /// Bureau par les versions précédentes.
    /// </summary>
    private static void NettoyerDocumentation(string dossierBureau)
    {
        string[] reliquats = [
            Path.Combine("Documentation", "Assistant Altatia-Bot.html"),
            Path.Combine("Documentation", "Bind Altatia-Bot sur Star Citizen"),
        ];
        foreach (string nom in reliquats)
        {
            string chemin = Path.Combine(dossierBureau, nom);
            try
            {
                if (Directory.Exists(chemin)) Directory.Delete(chemin, recursive: true);
                else if (File.Exists(chemin)) File.Delete(chemin);
            }
            catch (Exception ex)
            {
                // A file that cannot be removed is only logged and does not stop deployment.
                JournalService.Ecrire($"  document non retire ({nom}) : {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Copie récursivement un dossier et renvoie le nombre de fichiers copiés.
    /// </summary>
    private static int CopierRecursif(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        int nb = 0;
        foreach (string fichier in Directory.GetFiles(source))
        {
            // Existing files are overwritten, and each overwrite counts toward the total.
            File.Copy(fichier, Path.Combine(destination, Path.GetFileName(fichier)), overwrite: true);
            nb++;
        }
        foreach (string dossier in Directory.GetDirectories(source))
            nb += CopierRecursif(dossier, Path.Combine(destination, Path.GetFileName(dossier)));
        return nb;
    }

    /// <param name="FichiersSons">Nombre de sons vocaux copiés (0 si non concerné).</param>
    /// <param name="FichiersProfils">Nombre de fichiers de profil/preset copiés.</param>
    /// <param name="DossierBureau">Emplacement du livrable pour le bureau, ou null s'il n'y en a pas.</param>
    /// <param name="SauvegardePreservee">Vrai si une sauvegarde préexistante a été protégée le temps du déploiement.</param>
    public record ResultatExtraction(int FichiersSons, int FichiersProfils,
        string? DossierBureau, bool SauvegardePreservee);
}
