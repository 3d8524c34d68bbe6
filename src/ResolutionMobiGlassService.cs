using System.Runtime.InteropServices;

namespace BraroNo;

/// <summary>
/// Les copilotes cliquent dans le mobiGlas à des positions que leurs profils calculent depuis
/// deux variables entières, MobiGlasLargeur et MobiGlasHauteur : on les règle sur l'écran principal.
/// </summary>
public static class ResolutionMobiGlassService
{
    private const int SM_CXSCREEN = 0;
    private const int SM_CYSCREEN = 1;

    [DllImport("user32")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>
    /// Règle MobiGlasLargeur/MobiGlasHauteur de chaque profil XML du dossier sur la taille de
    /// l'écran principal. Renvoie le nombre de profils modifiés ; ne lève jamais d'exception.
    /// </summary>
    public static int Adapter(string dossier)
    {
        int largeur, hauteur;
        try
        {
            largeur = GetSystemMetrics(SM_CXSCREEN);
            hauteur = GetSystemMetrics(SM_CYSCREEN);
        }
        catch (Exception ex)
        {
            JournalService.Ecrire($"Résolution mobiGlas : taille de l'écran illisible ({ex.GetType().Name}) — profils inchangés.");
            return 0;
        }
        if (largeur <= 0 || hauteur <= 0)
        {
            JournalService.Ecrire($"Résolution mobiGlas : l'écran répond {largeur}×{hauteur} — profils inchangés.");
            return 0;
        }

        var valeurs = new Dictionary<string, int> { ["MobiGlasLargeur"] = largeur, ["MobiGlasHauteur"] = hauteur };
        var modifies = SynchroTouchesService.AjusterProfils(dossier, profil =>
        {
            var changees = 0;
            foreach (var action in profil.Descendants("CommandAction"))
            {
                if ((string?)action.Element("ActionType") != "IntSet"
                    || !valeurs.TryGetValue((string?)action.Element("ConditionSetName") ?? "", out var valeur)) continue;
                var x = action.Element("X");
                if (x == null || x.Value == valeur.ToString()) continue;
                x.Value = valeur.ToString();
                changees++;
            }
            return changees;
        }).Values.Count(n => n > 0);
        JournalService.Ecrire($"Résolution mobiGlas : {largeur}×{hauteur}, {modifies} profil(s) adapté(s) dans {dossier}.");
        return modifies;
    }
}
