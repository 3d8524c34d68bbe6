using System;
using System.IO;

namespace BraroNo;

/// <summary>
/// Dépose le plugin « Contrôle du rang » du HUB dans le dossier Apps de VoiceAttack : les fichiers de la
/// publication sont copiés dans un dossier propre au plugin.
/// </summary>
public static class PluginRangService
{
    private const string NomDossier = "RalteNia - Controle du rang";

    /// <summary>Les fichiers de la publication du plugin à déposer.</summary>
    private static readonly string[] Fichiers =
    {
        "RalteNiaLicence.dll", "RalteNiaLicence.deps.json", "RalteNiaLicence.runtimeconfig.json"
    };

    /// <summary>
    /// The source location is relative to the HUB's own installation folder, not the working
    /// directory.
    /// </summary>
    private static string DossierSource() => Path.Combine(AppContext.BaseDirectory, "Assets", "plugin");

    private static string DossierApps(string dossierApp)
    {
        var apps = DiagnosticService.DossierAppsDeclare(dossierApp);
        // The declared Apps folder takes precedence. A blank or null declaration falls back to
        // dossierApp\Apps.
        return string.IsNullOrWhiteSpace(apps) ? Path.Combine(dossierApp, "Apps") : apps;
    }

    /// <summary>Le nombre de fichiers déposés — 0 si rien (source absente ou erreur, journalisé).</summary>
    public static int Installer(string dossierApp)
    {
        // Any I/O failure is logged and reported as 0, so the caller never receives an exception
        // from this method.
        try
        {
            var source = DossierSource();
            if (!Directory.Exists(source))
            {
                JournalService.Ecrire("Plugin du rang : absent de cette publication du HUB — rien à déposer.");
                return 0;
            }

            var destination = Path.Combine(DossierApps(dossierApp), NomDossier);
            // This creates any missing parent folders too, and does nothing if the folder already
            // exists.
            Directory.CreateDirectory(destination);

            var deposes = 0;
            foreach (var fichier in Fichiers)
            {
                var from = Path.Combine(source, fichier);
                // A missing file is logged and skipped, so a partial set can still be deposited
                // and the returned count shows how many were copied.
                if (!File.Exists(from)) { JournalService.Ecrire("Plugin du rang : " + fichier + " manque dans la publication."); continue; }
                // Overwriting replaces files from an earlier deposit, so re-running the install is
                // repeatable.
                File.Copy(from, Path.Combine(destination, fichier), overwrite: true);
                deposes++;
            }

            JournalService.Ecrire($"Plugin du rang : {deposes} fichier(s) déposé(s) dans {destination}.");
            return deposes;
        }
        catch (Exception ex)
        {
            JournalService.Ecrire("Plugin du rang : dépôt impossible — " + ex.Message);
            return 0;
        }
    }

}
