/*
 * Appends timestamped lines to a diagnostic log file whose location is chosen once, on first use:
 * the BraroNo folder under LocalAppData, otherwise the executable's folder, keeping the first one
 * where an empty append succeeds. The chosen path is cached for the rest of the run, and if
 * neither folder works, Chemin stays null and Ecrire does nothing. OuvrirSession writes a banner
 * that marks the start of a run.
 */
using System;
using System.IO;
using System.Text;

namespace BraroNo;

/// <summary>
/// Journal de diagnostic : %LocalAppData%\BraroNo\BraroNo.log, avec repli sur le
/// dossier de l'exécutable (portable). Pour analyse à distance : l'utilisateur n'a qu'à
/// envoyer le fichier — aucun outil à installer.
/// </summary>
public static class JournalService
{
    private static readonly object Verrou = new();
    private static string? _chemin;
    private static bool _indisponible;

    public static string? Chemin
    {
        get
        {
            // Fast path without the lock; the check is repeated under the lock so only one thread
            // probes the folders.
            if (_chemin is not null || _indisponible) return _chemin;
            lock (Verrou)
            {
                if (_chemin is not null || _indisponible) return _chemin;
                foreach (string dossier in new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraroNo"),
                    AppContext.BaseDirectory
                })
                {
                    try
                    {
                        Directory.CreateDirectory(dossier);
                        string essai = Path.Combine(dossier, "BraroNo.log");
                        // Appending empty text creates the file if needed and proves write access
                        // without changing existing content.
                        File.AppendAllText(essai, "", Encoding.UTF8);
                        _chemin = essai;
                        return _chemin;
                    }
                    catch { }
                }
                // Remembered so a failed probe is not retried on every call.
                _indisponible = true;
                return null;
            }
        }
    }

    public static void Ecrire(string ligne)
    {
        string? chemin = Chemin;
        if (chemin is null) return;
        try
        {
            // Serialises appends from concurrent threads so lines are not interleaved.
            lock (Verrou)
                File.AppendAllText(chemin,
                    $"[{DateTime.Now:HH:mm:ss}] {ligne}{Environment.NewLine}", Encoding.UTF8);
        }
        catch
        {
            _indisponible = true;  // plus rien ne doit faire tomber l'app
        }
    }

    public static void OuvrirSession()
    {
        Ecrire("");
        Ecrire("======================================================");
        Ecrire($"BraroNo — session du {DateTime.Now:dd/MM/yyyy à HH:mm:ss}");
        Ecrire("Exécuté depuis : " + AppContext.BaseDirectory);
        Ecrire("======================================================");
    }
}
