using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BraroNo;

/// <summary>
/// Options passées au HUB en ligne de commande. Le HUB lit la ligne de commande qui le lance au
/// démarrage et s’y conforme. Rien n’est écrit sur le disque, rien n’est retenu : chaque lancement
/// repart de ce que porte la ligne de commande.
///
/// Les options :
///   /DEMO            mode démonstration (aussi repéré dans le nom du fichier, « BraroNo DEMO »)
///   /LANGUE=XX       langue d’affichage du HUB — fr/de/es (un autre code prend l’anglais)
///   /APIMODE=PROD    envoie le HUB vers le serveur de production
///   /APIMODE=DEV     envoie le HUB vers le serveur de développement
///   /HUBKEY=…        clé de test appliquée aux appels de licence
/// </summary>
public static class OptionsLigneDeCommande
{
    public static readonly bool PacksEmbarques;

    /// <summary>L'adresse imposée par /APIMODE — `null` sans l'option.</summary>
    public static string? DomaineForce { get; }

    /// <summary>La valeur demandée qui n'est pas reconnue — à signaler, sans en faire une erreur fatale.</summary>
    public static string? ApiModeInconnu { get; }

    /// <summary>La clé de test prépendue en requête aux appels de licence — vide sans l'option.</summary>
    public static string ParametreCle { get; }

    /// <summary>
    /// Vrai pour le mode démonstration : nom de fichier contenant « DEMO », ou argument /DEMO
    /// sur la ligne de commande. Comparaison insensible à la casse.
    /// </summary>
    public static bool ModeDemo { get; }

    /// <summary>
    /// Langue d’affichage du HUB : code ISO 639‑1 à deux lettres. Choisi, dans l’ordre : argument
    /// /LANGUE, puis langue du système. Un code autre que fr/de/es prend l’anglais.
    /// </summary>
    public static string Langue { get; }

    static OptionsLigneDeCommande()
    {
        // The first element is the executable path, so it is scanned along with the real options;
        // it can only match /DEMO if it is literally that word.
        string[] arguments = Environment.GetCommandLineArgs();
        var nomFichier = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
        // An empty file name from a missing process path simply doesn't match, so demo mode then
        // depends on the /DEMO argument alone.
        ModeDemo = nomFichier.Contains("DEMO", StringComparison.OrdinalIgnoreCase)
                   || arguments.Any(a => a.TrimStart('/', '-')
                       .Equals("DEMO", StringComparison.OrdinalIgnoreCase));

        // La langue : telle que donnée sur la ligne de commande, sinon la langue du système du poste
        // (fr/de/es ; un autre code prend l’anglais).
        var langue = LireParametre(arguments, "LANGUE")
                     ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // An empty /LANGUE= value takes precedence over the system language and falls through to
        // "en", as does any unrecognised code such as "it".
        Langue = langue.Trim().ToLowerInvariant() switch { "fr" => "fr", "de" => "de", "es" => "es", _ => "en" };

        // APIMODE — la valeur passée est l’un des deux mots.
        var apiMode = LireParametre(arguments, "APIMODE")?.Trim().ToUpperInvariant() ?? "";
        DomaineForce = apiMode switch
        {
            "PROD" => "https://serveur-licences.example",
            "DEV" => "https://serveur-licences.example",
            _ => null
        };
        // Only a non-empty value that matches neither word is reported, so "/APIMODE=" with
        // nothing after it counts as no option at all.
        ApiModeInconnu = apiMode.Length > 0 && DomaineForce is null ? apiMode : null;

        // La clé de test, prépendue telle quelle en requête aux appels de licence.
        var cle = LireParametre(arguments, "HUBKEY")?.Trim() ?? "";
        // For example, /HUBKEY=abc gives "key=abc&". The trailing ampersand lets further query
        // parameters be appended directly after it.
        ParametreCle = cle.Length == 0 ? "" : "key=" + cle + "&";
    }

    // Forme « /CLE=valeur » ou « -CLE=valeur », insensible à la casse ; null si absente.
    private static string? LireParametre(string[] arguments, string nom)
    {
        foreach (var argument in arguments)
        {
            var a = argument.TrimStart('/', '-');
            var egal = a.IndexOf('=');
            // egal > 0 skips an argument that starts with "=". The first matching argument wins,
            // and later repeats are ignored.
            if (egal > 0 && a[..egal].Equals(nom, StringComparison.OrdinalIgnoreCase))
                return a[(egal + 1)..];
        }

        // Null lets callers fall back with ??. An option given with an empty value returns ""
        // instead, which is not null.
        return null;
    }

    /// <summary>Phrase courte pour le journal : ce que le HUB a pris en compte au démarrage.</summary>
    public static string Resume()
    {
        var morceaux = new List<string>();
        if (ModeDemo) morceaux.Add("mode DEMO (hors ligne, sans compte), langue " + Langue);
        if (DomaineForce is not null) morceaux.Add("environnement imposé : " + DiagnosticService.EtiquetteServeur(DomaineForce));
        if (ApiModeInconnu is not null) morceaux.Add("APIMODE inconnu (" + ApiModeInconnu + "), détection automatique conservée");
        if (ParametreCle.Length > 0) morceaux.Add("clé de test fournie");
        // The parts are joined in a fixed order: demo, environment, unknown APIMODE, key.
        return morceaux.Count == 0 ? "aucune option de ligne de commande" : string.Join(" ; ", morceaux);
    }
}
