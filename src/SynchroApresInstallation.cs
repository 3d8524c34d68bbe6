using System.IO;

namespace BraroNo;

/// <summary>
/// Ce qu'on fait dès qu'une voix est posée : les profils des copilotes reprennent
/// les touches du joueur.
///
/// Sans Star Citizen installé, rien ne change, et un échec ne bloque jamais
/// l'installation — les profils gardent alors leurs touches d'origine.
/// </summary>
public static class SynchroApresInstallation
{
    /// <summary>Synchronise les profils s'il y a un poste à qui les confier.</summary>
    public static Bilan Executer(string dossierApp)
    {
        try
        {
            var dossierProfils = Path.Combine(dossierApp, "Profiles");

            // Runs before the Star Citizen lookup, so it applies even on a machine without the
            // game.
            ResolutionMobiGlassService.Adapter(dossierProfils);

            var reference = TouchesStarCitizenService.ChargerReference(null);
            var actionmaps = TouchesStarCitizenService.TrouverActionmaps();
            // A null path is the normal "game not installed" case, kept apart from the exception
            // path so Message can word it more gently.
            if (actionmaps == null)
            {
                // un poste sans Star Citizen : les profils gardent leurs touches d'origine
                JournalService.Ecrire("Touches : aucune installation de Star Citizen trouvée — synchronisation ignorée.");
                // This text must stay identical to the one tested in Message, otherwise the user
                // sees the generic failure wording.
                return new Bilan(0, 0, "Star Citizen introuvable");
            }

            JournalService.Ecrire("Touches : réglages du pilote lus dans " + actionmaps);

            var commandesDuPilote = TouchesStarCitizenService.ClavierDuPilote(reference, actionmaps);
            var resultats = SynchroTouchesService.SynchroniserDossier(dossierProfils, reference, commandesDuPilote);

            // Counts only profiles where at least one command changed, not every profile scanned.
            var profils = resultats.Values.Count(r => r.CommandesModifiees > 0);
            var commandes = resultats.Values.Sum(r => r.CommandesModifiees);

            JournalService.Ecrire(commandes == 0
                ? "Touches : rien à changer, les profils correspondent déjà aux réglages du pilote."
                : $"Touches : {commandes} commande(s) alignée(s) sur les réglages du pilote, dans {profils} profil(s).");

            return new Bilan(profils, commandes, null);
        }
        catch (Exception ex)
        {
            // jamais bloquant : les profils gardent leurs touches d'origine
            JournalService.Ecrire("Touches : synchronisation abandonnée (" + ex.GetType().Name + ") — les profils gardent leurs touches d'origine.");
            return new Bilan(0, 0, ex.GetType().Name);
        }
    }

    /// <summary>Ce que le pilote doit lire à la fin de l'installation.</summary>
    public static string Message(Bilan bilan)
    {
        if (bilan.Motif == "Star Citizen introuvable")
        {
            // cas normal sur une machine dédiée : on ne dramatise pas
            return "Star Citizen n'a pas été trouvé sur cet ordinateur : vos copilotes gardent les touches d'origine du jeu.";
        }

        // Any non-null Motif other than the missing-game text is shown as a failure, so the
        // exception type never reaches the user.
        if (bilan.Motif != null)
        {
            return "Vos touches personnelles n'ont pas pu être reprises : vos copilotes gardent les touches d'origine du jeu.";
        }

        if (bilan.Commandes == 0)
        {
            return "Vos touches Star Citizen ont été vérifiées : vos copilotes étaient déjà réglés comme votre jeu.";
        }

        // French plural agreement: "1 commande ajustée", "3 commandes ajustées".
        var s = bilan.Commandes > 1 ? "s" : "";
        return $"Vos touches Star Citizen ont été reprises : {bilan.Commandes} commande{s} ajustée{s} à votre configuration. " +
               "Si un raccourci ne répond pas comme prévu, vous pouvez le corriger depuis la page Commandes du site.";
    }

    /// <summary>Ce qui s'est passé, pour se taire ou pour parler et savoir pourquoi.</summary>
    public record Bilan(int Profils, int Commandes, string? Motif);
}
