using System.Text.Json;

namespace BraroNo;

/// <summary>
/// Star Citizen sur le poste : où le jeu est installé, où sont les réglages du pilote
/// (actionmaps.xml), et quelle touche les profils des copilotes pressent pour chaque action.
/// </summary>
public static class TouchesStarCitizenService
{
    /// <summary>
    /// Le dossier StarCitizen de l'installation : sur chaque disque fixe prêt,
    /// Program Files\Roberts Space Industries\StarCitizen puis Roberts Space Industries\StarCitizen.
    /// Le premier qui existe, sinon <c>null</c>.
    /// </summary>
    public static string? TrouverRacineJeu()
    {
        foreach (var disque in DriveInfo.GetDrives())
        {
            try
            {
                if (disque.DriveType != DriveType.Fixed || !disque.IsReady) continue;
                foreach (var chemin in new[]
                {
                    Path.Combine(disque.RootDirectory.FullName, "Program Files", "Roberts Space Industries", "StarCitizen"),
                    Path.Combine(disque.RootDirectory.FullName, "Roberts Space Industries", "StarCitizen"),
                })
                    if (Directory.Exists(chemin)) return chemin;
            }
            catch
            {
                // un disque qui ne répond pas n'empêche pas de regarder les autres
            }
        }
        return null;
    }

    /// <summary>Le actionmaps.xml du pilote (LIVE, profil default), ou <c>null</c> s'il n'existe pas.</summary>
    public static string? TrouverActionmaps()
    {
        var racine = TrouverRacineJeu();
        if (racine == null) return null;
        var chemin = Path.Combine(racine, "LIVE", "user", "client", "0", "Profiles", "default", "actionmaps.xml");
        return File.Exists(chemin) ? chemin : null;
    }

    /// <summary>
    /// Les touches que pressent les profils des copilotes : « actionmap::action » → touche du jeu
    /// (« ralt+np_add »). Sans chemin, la table livrée avec le HUB (Assets\hub\touches_reference.json).
    /// </summary>
    public static Dictionary<string, string> ChargerReference(string? chemin)
    {
        chemin ??= Path.Combine(AppContext.BaseDirectory, "Assets", "hub", "touches_reference.json");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(chemin))
               ?? throw new InvalidDataException("Table des touches vide : " + chemin);
    }

    /// <summary>
    /// Les touches clavier que le pilote a données aux actions de la référence, lues dans son
    /// actionmaps.xml. Une action sans touche clavier n'y figure pas.
    /// </summary>
    public static Dictionary<string, string> ClavierDuPilote(IReadOnlyDictionary<string, string> reference, string cheminActionmaps)
    {
        var texte = File.ReadAllText(cheminActionmaps);
        var touches = new Dictionary<string, string>();
        foreach (var action in reference.Keys)
        {
            var parties = action.Split("::");
            if (parties.Length == 2 && ProfilJeuService.ToucheDuPilote(texte, parties[0], parties[1]) is { } touche)
                touches[action] = touche;
        }
        return touches;
    }
}
