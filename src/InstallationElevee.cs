using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BraroNo;

/// <summary>
/// Installation des macros ET des sons quand VoiceAttack est installé dans un dossier protégé
/// (C:\Program Files, OneDrive, etc.).
///
/// L'installation élevée ne se programme pas en plein milieu du flux de l'app : l'app se relance
/// élevée avec un fichier de travail (--installer=) qui pointe le dossier et la liste des
/// macros. Cet exemplaire élevé déploie tout, écrit un résultat par macro, puis se ferme.
/// Une boîte de dialogue Windows demande l'autorisation administrateur, une seule fois.
/// </summary>
public static class InstallationElevee
{
    /// <summary>
    /// Teste la vraie écriture — droits NTFS, OneDrive, protection contrôlée — en créant un
    /// fichier : Directory.CreateDirectory ne crée pas un dossier déjà existant et réussit alors
    /// sans rien prouver sur les droits d'écriture.
    /// </summary>
    public static bool AccessibleEnEcriture(string dossier)
    {
        try
        {
            Directory.CreateDirectory(dossier);
            // The probe file is deleted right away, so a successful test leaves the folder as it
            // found it; any failure, including the delete, counts as not writable.
            string sonde = Path.Combine(dossier, ".brarono_test_ecriture.tmp");
            File.WriteAllText(sonde, "x");
            File.Delete(sonde);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Chemin du fichier de travail demandé à l'exemplaire élevé, ou null.</summary>
    public static string? FichierTravailDemande()
    {
        foreach (string arg in Environment.GetCommandLineArgs())
        {
            string a = arg.TrimStart('/', '-');
            int egal = a.IndexOf('=');
            // Only a name before '=' matches, so a bare "--installer" or "=x" is ignored; the
            // leading slashes or dashes are all stripped, so "/installer=" works too.
            if (egal > 0 && a[..egal].Equals("installer", StringComparison.OrdinalIgnoreCase))
                return a[(egal + 1)..];
        }
        return null;
    }

    /// <summary>Corps de l'exemplaire élevé (--installer=&lt;fichier de travail&gt;).</summary>
    public static void ExecuterCommeEnfant(string fichierTravail)
    {
        var resultats = new List<Resultat>();
        try
        {
            // A corrupt or empty job file lands in the outer catch and yields a single error entry
            // rather than one per macro.
            FichierTravail travail = JsonSerializer.Deserialize<FichierTravail>(
                File.ReadAllText(fichierTravail)) ?? throw new InvalidDataException("fichier de travail illisible");

            foreach (Tache t in travail.Taches)
            {
                // Each macro fails on its own: one bad archive does not stop the others from being
                // deployed.
                try
                {
                    ExtractionService.ResultatExtraction extraction = ExtractionService.Deployer(
                        t.Zip, travail.DossierApp, t.DossierBureau, travail.DossierSons);
                    resultats.Add(new Resultat(extraction.FichiersSons, extraction.FichiersProfils,
                        extraction.DossierBureau, extraction.SauvegardePreservee, null));
                }
                catch (Exception ex)
                {
                    resultats.Add(new Resultat(0, 0, null, false, Motif(ex)));
                }
            }
            // Plugin wiring and sync run once, only if at least one macro succeeded, and their
            // counts are attached to the last entry, which may itself be a failed one.
            if (resultats.Any(r => r.Erreur is null))
            {
                if (!OptionsLigneDeCommande.ModeDemo)  // --demo : aucun câblage (tests)
                    PluginRangService.Installer(travail.DossierApp);
                SynchroApresInstallation.Bilan bilan =
                    SynchroApresInstallation.Executer(travail.DossierApp);
                resultats[^1] = resultats[^1] with
                {
                    CommandesSynchronisees = bilan.Commandes,
                    ProfilsSynchronises = bilan.Profils
                };
            }
        }
        catch (Exception ex)
        {
            // If plugin install or sync throws after some macros succeeded, this extra entry makes
            // the list one longer than the task list.
            resultats.Add(new Resultat(0, 0, null, false, "installation élevée : " + Motif(ex)));
        }
        // The results file is written even after a global failure, so the parent can tell an empty
        // run from a crashed child.
        try
        {
            File.WriteAllText(CheminResultats(fichierTravail), JsonSerializer.Serialize(resultats));
        }
        catch { }
    }

    /// <summary>
    /// Installe des sauvegardes : directement si le dossier est accessible en écriture (aucune
    /// élévation — un dossier utilisateur classique n'a rien à demander), sinon par un exemplaire
    /// élevé unique.
    /// </summary>
    public static List<Resultat> Installer(string dossierApp, List<Tache> taches,
        string? dossierSons = null)
    {
        // Direct dès que TOUTES les destinations sont accessibles : dossier des macros ET dossier
        // des sons — les deux dossiers peuvent être indépendants (sons sur un autre disque).
        if (AccessibleEnEcriture(dossierApp) &&
            (string.IsNullOrWhiteSpace(dossierSons) || AccessibleEnEcriture(dossierSons)))
        {
            JournalService.Ecrire($"Installation : {dossierApp} accessible en écriture — " +
                "aucune élévation demandée.");
            var bons = new List<Resultat>();
            foreach (Tache t in taches)
            {
                try
                {
                    ExtractionService.ResultatExtraction extraction = ExtractionService.Deployer(
                        t.Zip, dossierApp, t.DossierBureau, dossierSons);
                    bons.Add(new Resultat(extraction.FichiersSons, extraction.FichiersProfils,
                        extraction.DossierBureau, extraction.SauvegardePreservee, null));
                }
                catch (Exception ex)
                {
                    bons.Add(new Resultat(0, 0, null, false, Motif(ex)));
                }
            }
            if (bons.Any(r => r.Erreur is null))
            {
                try
                {
                    if (!OptionsLigneDeCommande.ModeDemo)  // --demo : aucun câblage (tests)
                        PluginRangService.Installer(dossierApp);
                    SynchroApresInstallation.Bilan bilan =
                        SynchroApresInstallation.Executer(dossierApp);
                    // Same rule as the elevated path: totals go on the last entry so the caller sums
                    // them only once.
                    bons[^1] = bons[^1] with
                    {
                        CommandesSynchronisees = bilan.Commandes,
                        ProfilsSynchronises = bilan.Profils
                    };
                }
                catch (Exception ex)
                {
                    // As on the elevated path, the per-macro results are kept and one entry is added.
                    bons.Add(new Resultat(0, 0, null, false, "installation : " + Motif(ex)));
                }
            }
            return bons;
        }

        JournalService.Ecrire($"Installation : {dossierApp} protégé en écriture — " +
            "élévation demandée au pilote.");
        return DeleguerAExemplaireEleve(dossierApp, taches, dossierSons);
    }

    private static List<Resultat> DeleguerAExemplaireEleve(string dossierApp, List<Tache> taches,
        string? dossierSons)
    {
        // A fresh name per run keeps two concurrent installs from reading each other's job or
        // results.
        string travail = Path.Combine(Path.GetTempPath(),
            $"brarono_travail_{Guid.NewGuid():N}.json");
        string resultats = CheminResultats(travail);
        try
        {
            File.WriteAllText(travail, JsonSerializer.Serialize(
                new FichierTravail(dossierApp, taches, dossierSons)));
            var psi = new ProcessStartInfo
            {
                FileName = CheminExecutable(),
                UseShellExecute = true,
                Verb = "runas",   // élévation : boîte de dialogue UAC, une seule fois
                Arguments = $"--installer=\"{travail}\""
            };
            using Process? p = Process.Start(psi);
            if (p is null)
                return Echec("l'exemplaire élevé n'a pas pu démarrer.", taches.Count);
            // Blocks the calling thread until the elevated copy exits, however long the deployment
            // takes.
            p.WaitForExit();
            JournalService.Ecrire($"Installation élevée terminée (code {p.ExitCode}).");
            // The exit code is only logged; success is judged solely by the presence and content
            // of the results file.
            if (!File.Exists(resultats))
                return Echec("l'installation élevée n'a rendu aucun résultat.", taches.Count);
            List<Resultat>? res = JsonSerializer.Deserialize<List<Resultat>>(File.ReadAllText(resultats));
            if (res is null || res.Count == 0)
                return Echec("résultats de l'installation élevée illisibles.", taches.Count);
            return res;
        }
        catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 1223)
        {
            // L'utilisateur a cliqué « Non » à la boîte de dialogue Windows.
            JournalService.Ecrire("Installation : autorisation administrateur refusée par le pilote.");
            return Echec("Autorisation refusée. VoiceAttack est installé dans un dossier protégé " +
                "par Windows : relancez l'installation et acceptez la demande d'autorisation.", taches.Count);
        }
        catch (Exception ex)
        {
            JournalService.Ecrire("ÉCHEC de l'installation élevée : " + ex.Message);
            return Echec("installation élevée impossible — " + ex.Message, taches.Count);
        }
        finally
        {
            // Both temp files are removed on every path, including refusal and errors, so no job
            // data is left behind.
            try { if (File.Exists(travail)) File.Delete(travail); } catch { }
            try { if (File.Exists(resultats)) File.Delete(resultats); } catch { }
        }
    }

    /// <summary>
    /// Returns one identical failure per task, so the caller still gets a result for every macro.
    /// </summary>
    private static List<Resultat> Echec(string motif, int nombre)
    {
        var echecs = new List<Resultat>();
        for (int i = 0; i < nombre; i++)
            echecs.Add(new Resultat(0, 0, null, false, motif));
        return echecs;
    }

    /// <summary>
    /// « Type : message » avec les causes internes : les messages d'exception I/O sont souvent
    /// vides, et l'utilisateur ne pouvait alors rien rapporter d'exploitable.
    /// </summary>
    private static string Motif(Exception ex)
    {
        string message = string.IsNullOrWhiteSpace(ex.Message) ? "(sans message)" : ex.Message.Trim();
        // Only the first inner exception is appended; deeper causes are dropped.
        string cause = ex.InnerException is null ? ""
            : " / " + ex.InnerException.GetType().Name + " : " + ex.InnerException.Message;
        return ex.GetType().Name + " : " + message + cause;
    }

    private static string CheminResultats(string fichierTravail) => fichierTravail + ".resultats.json";

    private static string CheminExecutable() =>
        Process.GetCurrentProcess().MainModule?.FileName
        ?? throw new InvalidOperationException("chemin de l'exécutable introuvable");

    /// <summary>Une macro : archive et dossier cible.</summary>
    public record Tache(string Zip, string DossierBureau);

    /// <summary>Résultat par macro.</summary>
    public record Resultat(int Sons, int Profils, string? DossierBureau,
        bool SauvegardePreservee, string? Erreur,
        int CommandesSynchronisees = 0, int ProfilsSynchronises = 0);

    private record FichierTravail(string DossierApp, List<Tache> Taches, string? DossierSons = null);
}
