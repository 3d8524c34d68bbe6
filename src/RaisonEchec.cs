namespace BraroNo;

/// <summary>
/// Pourquoi un téléchargement a échoué, vu par ce que l'utilisateur doit faire
/// (<see cref="EchecTelechargement.Raison"/>).
/// </summary>
public enum RaisonEchec
{
    /// <summary>Accès refusé (403) : la session a expiré — se reconnecter avec Discord, puis relancer.</summary>
    AccesRefuse,

    /// <summary>Fichier introuvable (404) : rien à faire de son côté, le pack n'est pas encore en ligne.</summary>
    Introuvable,

    /// <summary>Serveur hors d'atteinte ou transfert coupé : vérifier sa connexion internet, puis relancer.</summary>
    Injoignable,
}
