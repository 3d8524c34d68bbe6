using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BraroNo;

/// <summary>
/// Touches du jeu : complete le vrai actionmaps.xml (<see cref="EcrireDansActionmaps"/>)
/// ou fabrique un profil exporte complet (<see cref="Fabriquer"/>), sans jamais
/// remplacer une touche deja choisie par le joueur.
///
/// Format du profil fabrique :
///  <ActionMaps version="1" optionsVersion="2" rebindVersion="2" profileName="Team RalteNia">
///   <CustomisationUIHeader label="Team RalteNia" description="" image="">
///    <devices>
///     <keyboard instance="1"/>   : le jeu refuse de valider des actions sur
///    </devices>                  : un profil sans appareil
///    <categories>        :  <category label=".."/>
///   </CustomisationUIHeader>
///   <actionmap name="..">
///    <action name=".."><rebind input="kb1_a"/></action>
///   </actionmap>
/// </ActionMaps>
///
/// Pieges : noms de touches du jeu (np_0, ralt...), fin de ligne CRLF, et
/// <options> uniquement pour les appareils deja references.
/// </summary>
public static class ProfilJeuService
{
    public const string NomProfil = "Team RalteNia";
    public const string NomFichier = "layout_Team-RalteNia_exported.xml";

    /// <summary>Profil de secours si aucun exporte n'est colle.</summary>
    private const string Stock = """
        <ActionMaps>
         <ActionProfiles version="1" optionsVersion="2" rebindVersion="2" profileName="default">
          <options type="keyboard" instance="1" Product="Clavier"/>
          <modifiers />
         </ActionProfiles>
        </ActionMaps>

        """;

    // ---- Noms de touches du jeu ---------------------------------------------

    /// <summary>
    /// Les noms de touches que le jeu connait. Toutes les touches que le HUB
    /// peut poser sont controlees contre cette liste.
    /// </summary>
    private static readonly HashSet<string> NomsDuJeu = new((
        "0 1 2 3 4 5 6 7 8 9 a b backspace c comma d down e end enter equals escape f f1 f10 f11 " +
        "f12 f2 f3 f4 f5 f6 f7 f8 f9 g h home i j k l lalt lbracket lctrl left lshift m minus n " +
        "np_0 np_1 np_2 np_3 np_4 np_5 np_6 np_7 np_8 np_9 np_add np_divide np_multiply " +
        "np_period np_subtract o p pause pgdn pgup q r ralt rbracket rctrl right rshift s slash " +
        "space t tab u up v w x y z")
        .Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Actions que le HUB pose, avec leur touche prevue.</summary>
    private static readonly (string Action, string Touche)[] Touches =
    [
        ("spaceship_defensive::v_shield_raise_level_forward", "up"),
        ("spaceship_defensive::v_shield_raise_level_back", "down"),
        ("spaceship_defensive::v_shield_raise_level_left", "left"),
        ("spaceship_defensive::v_shield_raise_level_right", "right"),
        ("spaceship_defensive::v_shield_reset_level", "np_0"),
        ("spaceship_general::v_open_all_doors", "ralt+np_add"),
        ("spaceship_general::v_close_all_doors", "ralt+np_subtract"),
        ("spaceship_movement::v_ifcs_speed_limiter_on", "ralt+np_divide"),
        ("spaceship_weapons::v_weapon_convergence_distance_set_default", "ralt+np_multiply"),
        ("spaceship_weapons::v_weapon_pip_prec_line_toggle", "ralt+np_period"),
        ("spaceship_weapons::v_weapon_preset_fire_guns0", "ralt+1"),
        ("spaceship_weapons::v_weapon_preset_fire_guns1", "ralt+2"),
        ("spaceship_weapons::v_weapon_preset_fire_guns2", "ralt+3"),
        ("spaceship_weapons::v_weapon_preset_fire_guns3", "ralt+4"),
        ("spaceship_weapons::v_weapon_preset_emp", "ralt+5"),
        ("spaceship_weapons::v_weapon_preset_qid_jammer", "ralt+6"),
        ("spaceship_weapons::v_weapon_preset_prev_overflow", "ralt+9"),
        ("spaceship_weapons::v_weapon_preset_next_overflow", "ralt+0"),
    ];

    /// <summary>Les 5 commandes de boucliers, qui se posent ensemble sur une croix.</summary>
    private static readonly string[] Boucliers =
    [
        "spaceship_defensive::v_shield_raise_level_forward",
        "spaceship_defensive::v_shield_raise_level_back",
        "spaceship_defensive::v_shield_raise_level_left",
        "spaceship_defensive::v_shield_raise_level_right",
        "spaceship_defensive::v_shield_reset_level",
    ];

    /// <summary>Croix possibles pour les boucliers, dans l'ordre de preference.</summary>
    private static readonly string[][] Croix =
    [
        ["up", "down", "left", "right", "np_0"],
        ["ralt+up", "ralt+down", "ralt+left", "ralt+right", "ralt+np_5"],
        ["ralt+np_8", "ralt+np_2", "ralt+np_4", "ralt+np_6", "ralt+np_0"],
        ["ralt+home", "ralt+end", "ralt+pgup", "ralt+pgdn", "ralt+np_1"],
    ];

    /// <summary>
    /// Reserve and Ranger both depend on this list. A name here is treated as a modifier: it goes
    /// to the front when normalising and never becomes the base key of a fallback.
    /// </summary>
    private static readonly string[] Modificateurs = ["lctrl", "rctrl", "lshift", "rshift", "lalt", "ralt"];

    /// <summary>Touches de repli, dans l'ordre d'essai.</summary>
    private static readonly string[] Reserve = ConstruireReserve();

    // ---- Contenu ------------------------------------------------------------

    private static bool _verifie;

    private static void VerifierNoms()
    {
        // Les tables sont fixes : on les controle une seule fois.
        var inconnus = new SortedSet<string>();
        // Every combination is split on '+', and each part is checked on its own. For example,
        // "ralt+np_add" checks "ralt" and then "np_add".
        foreach (var touche in Touches.Select(t => t.Touche).Concat(Reserve).Concat(Croix.SelectMany(c => c)))
            foreach (var partie in touche.Split('+'))
                if (!NomsDuJeu.Contains(partie)) inconnus.Add(partie);
        if (inconnus.Count > 0)
            throw new InvalidOperationException(
                "Noms de touches inconnus du jeu : " + string.Join(", ", inconnus));
    }

    /// <summary>
    /// Les touches de repli : d'abord une liste choisie de combinaisons a <c>ralt</c>,
    /// puis toutes les autres touches du jeu avec <c>ralt</c>, <c>rctrl</c> ou
    /// <c>rshift</c> maintenu.
    /// </summary>
    private static string[] ConstruireReserve()
    {
        var liste = new List<string>
        {
            "ralt+np_7", "ralt+np_9", "ralt+np_1", "ralt+np_3",
            "ralt+np_0", "ralt+np_divide", "ralt+np_period",
            "ralt+7", "ralt+equals", "ralt+lbracket", "ralt+rbracket",
            "ralt+comma", "ralt+slash", "ralt+minus",
            "ralt+pause", "ralt+home", "ralt+end", "ralt+pgup", "ralt+pgdn",
        };
        // This set ignores case, so generated combinations that are already in the hand-picked
        // list are not added twice. For example, "ralt+np_7" stays only in its first position.
        var utilisees = new HashSet<string>(liste, StringComparer.OrdinalIgnoreCase);
        // Puis les autres touches du jeu, avec un modificateur de droite maintenu.
        var touches = NomsDuJeu.Where(n => !Modificateurs.Contains(n))
                               .OrderBy(n => n, StringComparer.Ordinal).ToList();
        // The order is all ralt combinations, then all rctrl, then all rshift, each sorted by
        // ordinal name. Modifiers are never the base key, so a pair like "ralt+lalt" never
        // appears.
        foreach (var modificateur in new[] { "ralt", "rctrl", "rshift" })
            foreach (var t in touches)
            {
                var combine = modificateur + "+" + t;
                if (utilisees.Add(combine)) liste.Add(combine);
            }
        return liste.ToArray();
    }

    // ---- Dispositions entrantes ---------------------------------------------

    /// <summary>Chemin du dossier des mappings, depuis le chemin du vrai actionmaps.xml si on l'a.</summary>
    public static string? TrouverDossierMappings(string? cheminActionmaps = null)
    {
        cheminActionmaps ??= TouchesStarCitizenService.TrouverActionmaps();
        if (cheminActionmaps != null)
        {
            // .../Profiles/default/actionmaps.xml -> .../Controls/Mappings
            var racine = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(cheminActionmaps)));
            return racine == null ? null : Path.Combine(racine, "Controls", "Mappings");
        }
        var jeu = TouchesStarCitizenService.TrouverRacineJeu();
        return jeu == null ? null : Path.Combine(jeu, "LIVE", "user", "client", "0", "Controls", "Mappings");
    }

    // ---- fabrication --------------------------------------------------------

    /// <summary>
    /// Fabrique le profil a partir d'un XML exporte (ou du profil de secours).
    /// Toute la disposition est conservee ; on n'ajoute que les touches absentes.
    /// </summary>
    public static (string Xml, Bilan Bilan) Fabriquer(string xmlSource)
    {
        // The flag is set only after the check passes. If a name is unknown, every call throws
        // again instead of going on with a bad table.
        if (!_verifie) { VerifierNoms(); _verifie = true; }
        var (corps, attributs) = Corps(string.IsNullOrWhiteSpace(xmlSource) ? Stock : xmlSource);

        var appareils = Appareils(corps);
        // The default keyboard is added before OptionsUtiles runs, so the keyboard options in the
        // fallback profile are kept.
        if (appareils.Count == 0)  // sans appareil, le jeu refuse de valider des actions
            appareils.Add("   <keyboard instance=\"1\"/>");
        // Options are pruned only after the final device list is known, including the default
        // keyboard.
        corps = OptionsUtiles(corps, appareils);

        var (retenues, replis, sansSolution) = Choisir(corps);
        // Clashes are looked for only among the chosen keys of actions that have no keyboard key
        // yet, and against the body before anything is added to it.
        var heurts = Occupees(corps, retenues
            .Where(r => ToucheDuPilote(corps, r.Key.Split("::")[0], r.Key.Split("::")[1]) == null)
            .Select(r => (Action: r.Key, Touche: r.Value)).ToList());
        var injectees = Injecter(corps, retenues);
        corps = injectees.Corps;

        var entete = $"<ActionMaps version=\"{attributs.GetValueOrDefault("version", "1")}\" " +
                     $"optionsVersion=\"{attributs.GetValueOrDefault("optionsVersion", "2")}\" " +
                     $"rebindVersion=\"{attributs.GetValueOrDefault("rebindVersion", "2")}\" " +
                     $"profileName=\"{NomProfil}\">";

        var lignes = new List<string> { entete, $" <CustomisationUIHeader label=\"{NomProfil}\" description=\"\" image=\"\">", "  <devices>" };
        lignes.AddRange(appareils);
        lignes.Add("  </devices>");
        lignes.AddRange(Categories(corps));
        lignes.Add(" </CustomisationUIHeader>");
        // Only the outer newlines are removed here. The line endings are made uniform in the step
        // below.
        lignes.Add(corps.Trim('\n'));
        lignes.Add("</ActionMaps>");
        lignes.Add("");  // fin de fichier CRLF, comme tout ce que le jeu produit

        // Lines are joined with LF, then every CRLF is folded to LF before LF becomes CRLF.
        // Without the first Replace, CRLF already inside the body would become CR CR LF.
        var xml = string.Join("\n", lignes).Replace("\r\n", "\n").Replace("\n", "\r\n");
        return (xml, new Bilan(injectees.Posees, injectees.Respectees, heurts, replis, sansSolution));
    }

    /// <summary>
    /// Complete le vrai actionmaps.xml du jeu : seules les touches absentes sont
    /// ajoutees, le fichier d'origine est sauvegarde une fois, et le jeu doit
    /// etre ferme. Retourne le chemin du fichier, ou <c>null</c> s'il est introuvable.
    /// </summary>
    public static string? EcrireDansActionmaps(out Bilan? bilan)
    {
        bilan = null;
        var chemin = TouchesStarCitizenService.TrouverActionmaps();
        if (chemin == null || !File.Exists(chemin))
        {
            // Nothing is written, and the result stays null.
            JournalService.Ecrire("Touches du jeu : aucun reglage trouve — rien n'a ete ecrit.");
            return null;
        }
        // This check comes before the file is read, so nothing is read or changed while a process
        // with this name is running.
        if (Process.GetProcessesByName("StarCitizen").Length != 0)
            throw new InvalidOperationException("Star Citizen est ouvert. Fermez le jeu, puis relancez l'operation.");

        var texte = File.ReadAllText(chemin);
        var (corps, _) = Corps(texte);
        var (retenues, replis, sansSolution) = Choisir(corps);
        var heurts = Occupees(corps, retenues
            .Where(r => ToucheDuPilote(corps, r.Key.Split("::")[0], r.Key.Split("::")[1]) == null)
            .Select(r => (Action: r.Key, Touche: r.Value)).ToList());
        var (nouveau, posees, respectees) = Injecter(corps, retenues);
        bilan = new Bilan(posees, respectees, heurts, replis, sansSolution);
        // If nothing was added, the method returns here before the backup or any write, so a run
        // with nothing to do never touches the file.
        if (nouveau == corps) return chemin;

        var sauvegarde = chemin + ".avant-raltenia";
        // The backup is written only if none exists. Later runs never overwrite it, so it keeps
        // the file as it was before the first change.
        if (!File.Exists(sauvegarde))
        {
            File.Copy(chemin, sauvegarde);
            JournalService.Ecrire("Touches du jeu : sauvegarde posee — " + Path.GetFileName(sauvegarde));
        }

        // The body was cut out of this same text, so it is always found. Splicing it back keeps
        // the bytes before and after the body exactly as they were in the file.
        var position = texte.IndexOf(corps, StringComparison.Ordinal);
        if (position < 0)
            throw new InvalidDataException("Le corps n'a pas ete retrouve dans le fichier — rien n'est ecrit.");
        var resultat = texte[..position] + nouveau + texte[(position + corps.Length)..];
        // Same two-step newline rule as the profile builder: fold CRLF to LF first, then turn
        // every LF into CRLF, so no line ends with a doubled CR.
        resultat = resultat.Replace("\r\n", "\n").Replace("\n", "\r\n");
        File.WriteAllText(chemin, resultat, new UTF8Encoding(false));

        // The file is read back from disk after writing. The result must still contain the closing
        // tag, because Corps needs it on the next run.
        if (!File.ReadAllText(chemin).Contains("</ActionProfiles>", StringComparison.Ordinal))
            throw new InvalidDataException("Le fichier relu est incomplet — restaurez la sauvegarde.");
        JournalService.Ecrire($"Touches du jeu : {posees.Count} touche(s) ajoutee(s), {respectees.Count} des votres conservee(s).");
        return chemin;
    }

    /// <summary>
    /// Découpe un actionmaps.xml de Star Citizen. Retourne le corps (tout ce qui
    /// suit la balise d'ouverture <c>&lt;ActionProfiles&gt;</c>, jusqu'a la derniere
    /// balise de fermeture, exclue) et les attributs de l'ouverture.
    /// </summary>
    private static (string Corps, Dictionary<string, string> Attributs) Corps(string xml)
    {
        var entree = Regex.Match(xml, @"<ActionProfiles\b([^>]*)>");
        if (!entree.Success) throw new InvalidDataException("Pas de <ActionProfiles> : ce n'est pas un actionmaps.xml.");
        var sortie = xml.LastIndexOf("</ActionProfiles>", StringComparison.Ordinal);
        if (sortie < 0) throw new InvalidDataException("<ActionProfiles> n'est pas refermé : fichier tronqué.");
        var attributs = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(entree.Groups[1].Value, @"(\w+)=""([^""]*)"""))
            attributs[m.Groups[1].Value] = m.Groups[2].Value;
        // The body leaves out the opening tag and stops before the last closing tag. Anything
        // added at its end therefore stays inside ActionProfiles.
        return (xml[(entree.Index + entree.Length)..sortie], attributs);
    }

    /// <summary>Categories du profil, d'apres la table des actionmaps livree avec le HUB.</summary>
    private static List<string> Categories(string corps)
    {
        var cheminTable = Path.Combine(AppContext.BaseDirectory, "Assets", "hub", "categories_actionmaps.json");
        // If the table is missing or unreadable, an empty categories element is written instead of
        // failing.
        if (!File.Exists(cheminTable)) return new List<string> { "  <categories />" };
        Dictionary<string, string> correspondance;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(cheminTable));
            correspondance = doc.RootElement.GetProperty("categories")
                .EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "");
        }
        catch (Exception) { return new List<string> { "  <categories />" }; }

        var categories = new List<string>();
        // Categories are listed in the order their actionmaps first appear, each only once.
        // Unknown names and empty categories are skipped.
        foreach (Match m in Regex.Matches(corps, @"<actionmap name=""([^""]+)"""))
            if (correspondance.TryGetValue(m.Groups[1].Value, out var cat) && !string.IsNullOrEmpty(cat) && !categories.Contains(cat))
                categories.Add(cat);
        if (categories.Count == 0) return new List<string> { "  <categories />" };

        return new List<string>(new[] { "  <categories>" }
            .Concat(categories.Select(c => "   <category label=\"" + c + "\"/>"))
            .Append("  </categories>"));
    }

    /// <summary>Appareils references par les rebind (kb, mo, js), dans l'ordre clavier, souris, joystick.</summary>
    private static List<string> Appareils(string corps)
    {
        var vus = new HashSet<(string Prefixe, string Instance)>();
        // The input prefix is letters, then digits, then an underscore. For example, "kb1_a" gives
        // ("kb", "1"). The set stores each device only once.
        foreach (Match m in Regex.Matches(corps, @"input=""([a-z]+)(\d+)_"))
            vus.Add((m.Groups[1].Value, m.Groups[2].Value));
        var sortie = new List<string>();
        foreach (var (prefixe, libelle) in new[] { ("kb", "keyboard"), ("mo", "mouse"), ("js", "joystick") })
            foreach (var inst in vus.Where(v => v.Prefixe == prefixe).Select(v => v.Instance).OrderBy(i => i))
                sortie.Add($"   <{libelle} instance=\"{inst}\"/>");
        return sortie;
    }

    /// <summary>Les &lt;options&gt; ne sont gardees que pour les appareils declares.</summary>
    private static string OptionsUtiles(string corps, List<string> appareils)
    {
        var gardes = new HashSet<(string Type, string Instance)>();
        foreach (var a in appareils)
        {
            var m = Regex.Match(a, @"<(\w+) instance=""(\d+)""");
            if (m.Success) gardes.Add((m.Groups[1].Value, m.Groups[2].Value));
        }
        // This matches an options element that is either self-closing or has content. Singleline
        // lets the content span several lines, and the trailing newline (LF or CRLF) is removed with
        // it, so no blank line is left. An element without type or instance is always kept.
        return Regex.Replace(corps, @"[ \t]*<options\b[^>]*/>[ \t]*\r?\n|[ \t]*<options\b[^>]*>.*?</options>[ \t]*\r?\n",
            m => {
                var type = Regex.Match(m.Value, @"type=""([^""]*)""");
                var inst = Regex.Match(m.Value, @"instance=""([^""]*)""");
                if (!type.Success || !inst.Success) return m.Value;
                return gardes.Contains((type.Groups[1].Value, inst.Groups[1].Value)) ? m.Value : "";
            }, RegexOptions.Singleline);
    }

    /// <summary>Debut et fin du contenu d'un actionmap, par nom exact, ou <c>null</c> s'il est absent.</summary>
    private static (int Debut, int Fin)? Bloc(string corps, string carte)
    {
        // The name must be followed by optional spaces and then '>'. So "foo" never matches
        // "foo_bar", and the match is on the exact name.
        var entree = Regex.Match(corps, "<actionmap name=\"" + Regex.Escape(carte) + @"""\s*>");
        if (!entree.Success) return null;
        var ouverture = entree.Index + entree.Length;
        // The first closing tag after the opening is taken as the end. This relies on actionmaps
        // never being nested.
        var fin = corps.IndexOf("</actionmap>", ouverture, StringComparison.Ordinal);
        return fin < 0 ? null : (ouverture, fin);
    }

    /// <summary>La touche que la disposition attribue deja a cette action, ou <c>null</c> si rien.</summary>
    internal static string? ToucheDuPilote(string corps, string carte, string action)
    {
        var bloc = Bloc(corps, carte);
        if (bloc == null) return null;
        var (debut, fin) = bloc.Value;
        var a = Regex.Match(corps[debut..fin], "<action name=\"" + Regex.Escape(action) + @"""\s*>(.*?)</action>", RegexOptions.Singleline);
        if (!a.Success) return null;
        // Only keyboard 1 counts. The first input that is not blank is returned, and an input such
        // as "kb1_ " counts as no key.
        foreach (Match r in Regex.Matches(a.Groups[1].Value, @"input=""kb1_([^""]*)"""))
        {
            var t = r.Groups[1].Value.Trim();
            if (t.Length > 0) return t;
        }
        return null;
    }

    /// <summary>Normalisation : modificateurs en tête, dans l'ordre alphabétique.</summary>
    private static string Ranger(string touche)
    {
        // For example, "np_add+RALT" and "ralt+np_add" both become "ralt+np_add". Modifiers are
        // sorted by ordinal; other parts keep their order.
        var parties = touche.Split('+').Select(p => p.Trim().ToLowerInvariant())
                            .Where(p => p.Length > 0).ToList();
        var modificateurs = parties.Where(p => Modificateurs.Contains(p)).OrderBy(p => p, StringComparer.Ordinal);
        var effectives = from p in parties where !Modificateurs.Contains(p) select p;
        return string.Join('+', modificateurs.Concat(effectives));
    }

    /// <summary>
    /// Touches deja posees, toutes cartes confondues.
    /// </summary>
    private static HashSet<string> TouchesEmployees(string corps)
    {
        var occupees = new HashSet<string>();
        foreach (Match m in Regex.Matches(corps, @"input=""kb1_([^""]*)"""))
        {
            var touche = m.Groups[1].Value;
            if (touche.Trim().Length > 0) occupees.Add(Ranger(touche));
        }
        return occupees;
    }

    /// <summary>Touche retenue pour chaque action, et ce qui n'a pas pu l'être.</summary>
    private static (Dictionary<string, string> Retenues, List<(string Repli, string Original, string Assigne)> Replis, List<string> SansSolution) Choisir(string corps)
    {
        var prises = TouchesEmployees(corps);
        var retenues = new Dictionary<string, string>();
        var replis = new List<(string, string, string)>();
        var sansSolution = new List<string>();

        // Les boucliers prennent la premiere croix entierement libre.
        var croix = Croix.FirstOrDefault(c => !c.Any(t => prises.Contains(Ranger(t))));
        if (croix != null)
        {
            for (var i = 0; i < Boucliers.Length; i++)
                retenues[Boucliers[i]] = croix[i];         // avant, arriere, gauche, droite, remise a zero
            // A fallback is reported only when the first cross could not be used.
            if (croix != Croix[0]) replis.Add(("la croix des 5 boucliers", string.Join(" ", Croix[0]), string.Join(" ", croix)));
        }

        foreach (var (action, repere) in Touches)
        {
            if (retenues.ContainsKey(action)) continue;       // deja sur une croix

            // The planned key must also not have been given already to an earlier action as its fallback.
            if (!prises.Contains(Ranger(repere)) && !retenues.ContainsValue(repere)) { retenues[action] = repere; continue; }      // touche prevue libre

            // Repli : la premiere touche de reserve encore libre.
            var libre = Reserve.FirstOrDefault(s => !prises.Contains(Ranger(s)) && !retenues.ContainsValue(s));
            // An action with no free key is reported and gets no key at all.
            if (libre == null) { sansSolution.Add(action); continue; }
            retenues[action] = libre;
            replis.Add((action, repere, libre));
        }

        return (retenues, replis, sansSolution);
    }

    private static (string Corps, List<(string Action, string Touche)> Posees, List<(string Action, string Touche)> Respectees) Injecter(string corps, Dictionary<string, string> retenues)
    {
        var posees = new List<(string Action, string Touche)>();
        var respectees = new List<(string Action, string Touche)>();
        foreach (var (action, touche) in retenues)
        {
            var (carte, nom) = (action.Split("::")[0], action.Split("::")[1]);
            var sienne = ToucheDuPilote(corps, carte, nom);
            // The player's own key always wins. The chosen key is dropped, and the action is
            // reported as kept.
            if (sienne != null) { respectees.Add((action, sienne)); continue; }
            var entree = $"  <action name=\"{nom}\">\n   <rebind input=\"kb1_{touche}\"/>\n  </action>\n";
            var bloc = Bloc(corps, carte);
            if (bloc == null)
            {
                // The body ends just before the closing ActionProfiles tag, so a missing actionmap
                // is added last but still inside the profiles.
                corps += $" <actionmap name=\"{carte}\">\n{entree} </actionmap>\n";
                posees.Add((action, touche)); continue;      // actionmap absente : ajoutee a la fin
            }
            var (debut, fin) = bloc.Value;
            var entreeAction = Regex.Match(corps[debut..fin], "<action name=\"" + Regex.Escape(nom) + @"""\s*>");
            if (entreeAction.Success)
            {
                var ouverture = debut + entreeAction.Index + entreeAction.Length;
                // This is reached only when the action exists but has no keyboard 1 key. The
                // rebind is placed right after the opening action tag.
                corps = corps[..ouverture] + $"\n   <rebind input=\"kb1_{touche}\"/>" + corps[ouverture..];
            }
            else
            {
                // A new action block is placed at the very start of the actionmap content.
                corps = corps[..debut] + "\n" + entree + corps[debut..];  // ajoute un bloc action
            }
            posees.Add((action, touche));
        }
        
        return (corps, posees, respectees);
    }

    /// <summary>Touches posees qui sont deja prises par une autre action.</summary>
    private static List<(string Touche, string Utilisee)> Occupees(
        string corps, List<(string Action, string Touche)> posees)
    {
        // ToDictionary throws if two entries share a key. The chosen keys must stay distinct for
        // this to work.
        var occupees = posees.ToDictionary(p => p.Touche, p => p.Action);
        var heurts = new List<(string, string)>();
        foreach (Match cMap in Regex.Matches(corps, @"<actionmap name=""([^""]+)""\s*>(.*?)</actionmap>", RegexOptions.Singleline))
            foreach (Match cAct in Regex.Matches(cMap.Groups[2].Value, @"<action name=""([^""]+)""\s*>(.*?)</action>", RegexOptions.Singleline))
                foreach (Match r in Regex.Matches(cAct.Groups[2].Value, @"input=""kb1_([^""]*)"""))
                {
                    var action = cMap.Groups[1].Value + "::" + cAct.Groups[1].Value;
                    // Keys are compared exactly as written, without normalising. The same key on
                    // the same action is not a clash.
                    if (occupees.TryGetValue(r.Groups[1].Value, out var dejaLa) && dejaLa != action)
                        heurts.Add((r.Groups[1].Value, action));
                }
        return heurts;
    }

    /// <summary>Compte rendu d'une pose de touches.</summary>
    public sealed record Bilan(
        List<(string Action, string Touche)> Posees,
        List<(string Action, string Touche)> Respectees,
        List<(string Touche, string Utilisee)> Heurts,
        List<(string Action, string Original, string Repli)> Replis,
        List<string> SansSolution);
}
