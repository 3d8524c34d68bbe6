using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BraroNo;

/// <summary>
/// Les profils VoiceAttack des copilotes (*.vap en XML) reprennent les touches du pilote : une
/// action clavier qui presse la touche de référence d'une action du jeu presse désormais la
/// touche que le pilote lui a donnée.
/// </summary>
public static class SynchroTouchesService
{
    private static readonly string[] ActionsClavier = ["PressKey", "KeyDown", "KeyUp", "KeyToggle"];

    /// <summary>Noms de touches du jeu → codes de touches virtuelles Windows.</summary>
    private static readonly Dictionary<string, ushort> Codes = ConstruireCodes();

    private static Dictionary<string, ushort> ConstruireCodes()
    {
        var codes = new Dictionary<string, ushort>
        {
            ["np_multiply"] = 0x6A, ["np_add"] = 0x6B, ["np_subtract"] = 0x6D, ["np_period"] = 0x6E, ["np_divide"] = 0x6F,
            ["left"] = 0x25, ["up"] = 0x26, ["right"] = 0x27, ["down"] = 0x28,
            ["home"] = 0x24, ["end"] = 0x23, ["pgup"] = 0x21, ["pgdn"] = 0x22,
            ["space"] = 0x20, ["tab"] = 0x09, ["enter"] = 0x0D, ["escape"] = 0x1B, ["backspace"] = 0x08,
            ["comma"] = 0xBC, ["minus"] = 0xBD, ["equals"] = 0xBB, ["slash"] = 0xBF,
            ["lbracket"] = 0xDB, ["rbracket"] = 0xDD, ["pause"] = 0x13,
            ["lshift"] = 0xA0, ["rshift"] = 0xA1, ["lctrl"] = 0xA2, ["rctrl"] = 0xA3, ["lalt"] = 0xA4, ["ralt"] = 0xA5,
        };
        for (var c = 'a'; c <= 'z'; c++) codes[c.ToString()] = char.ToUpperInvariant(c);
        for (var i = 0; i <= 9; i++)
        {
            codes[i.ToString()] = (ushort)('0' + i);
            codes["np_" + i] = (ushort)(0x60 + i);
        }
        for (var i = 1; i <= 12; i++) codes["f" + i] = (ushort)(0x6F + i);
        return codes;
    }

    /// <summary>Les codes d'une touche du jeu (« ralt+np_add » → 165, 107), ou <c>null</c> pour un nom inconnu.</summary>
    private static List<ushort>? CodesDe(string touche)
    {
        var codes = new List<ushort>();
        foreach (var partie in touche.Split('+'))
        {
            if (!Codes.TryGetValue(partie.Trim().ToLowerInvariant(), out var code)) return null;
            codes.Add(code);
        }
        return codes;
    }

    private static string Cle(IEnumerable<ushort> codes) => string.Join(",", codes.OrderBy(c => c));

    /// <summary>
    /// Aligne chaque profil XML du dossier sur les touches du pilote. Un profil illisible ou
    /// compressé reste tel quel (0 commande). Le résultat est indexé par chemin de profil.
    /// </summary>
    public static Dictionary<string, ResultatProfil> SynchroniserDossier(string dossierProfils,
        IReadOnlyDictionary<string, string> reference, IReadOnlyDictionary<string, string> commandesDuPilote)
    {
        // Codes de la référence (triés) → codes du pilote, pour les seules actions qui changent.
        var remplacements = new Dictionary<string, List<ushort>>();
        foreach (var (action, toucheReference) in reference)
        {
            if (!commandesDuPilote.TryGetValue(action, out var toucheJoueur)) continue;
            var avant = CodesDe(toucheReference);
            var apres = CodesDe(toucheJoueur);
            if (avant == null || apres == null)
            {
                JournalService.Ecrire($"Touches : {action} ignorée — touche inconnue ({(avant == null ? toucheReference : toucheJoueur)}).");
                continue;
            }
            if (Cle(avant) != Cle(apres)) remplacements.TryAdd(Cle(avant), apres);
        }

        return AjusterProfils(dossierProfils, profil => Synchroniser(profil, remplacements))
            .ToDictionary(r => r.Key, r => new ResultatProfil(r.Value));
    }

    /// <summary>
    /// Une passe sur les actions clavier du profil : chacune est cherchée par les codes qu'elle avait
    /// en entrée. Renvoie le nombre de commandes changées.
    /// </summary>
    private static int Synchroniser(XDocument profil, Dictionary<string, List<ushort>> remplacements)
    {
        var modifiees = 0;
        foreach (var commande in profil.Root!.Elements("Commands").Elements("Command"))
        {
            var changee = false;
            foreach (var action in commande.Elements("ActionSequence").Elements("CommandAction"))
            {
                var touches = action.Element("KeyCodes");
                if (touches == null || !ActionsClavier.Contains((string?)action.Element("ActionType"))) continue;
                var codes = touches.Elements("unsignedShort").Select(e => (ushort)(int)e).ToList();
                if (!remplacements.TryGetValue(Cle(codes), out var nouveaux)) continue;
                touches.ReplaceNodes(nouveaux.Select(c => new XElement("unsignedShort", c)));
                changee = true;
            }
            if (changee) modifiees++;
        }
        return modifiees;
    }

    /// <summary>
    /// Passe <paramref name="ajuster"/> sur chaque profil XML (*.vap) du dossier ; un profil n'est
    /// réécrit que si <paramref name="ajuster"/> y a changé quelque chose (nombre &gt; 0). Un profil
    /// compressé, illisible ou qui résiste compte 0 et reste tel quel ; il n'arrête jamais les autres.
    /// </summary>
    internal static Dictionary<string, int> AjusterProfils(string dossier, Func<XDocument, int> ajuster)
    {
        var resultats = new Dictionary<string, int>();
        if (!Directory.Exists(dossier)) return resultats;
        foreach (var fichier in Directory.GetFiles(dossier, "*.vap"))
        {
            resultats[fichier] = 0;
            if (ChargerProfil(fichier) is not { } profil) continue;
            try
            {
                var changements = ajuster(profil);
                if (changements > 0) EnregistrerProfil(profil, fichier);
                resultats[fichier] = changements;
            }
            catch (Exception ex)
            {
                JournalService.Ecrire($"Profil {Path.GetFileName(fichier)} : laissé tel quel — {ex.Message}");
            }
        }
        return resultats;
    }

    /// <summary>
    /// Un profil VoiceAttack en XML (racine &lt;Profile&gt;), ou <c>null</c> s'il est compressé,
    /// illisible ou d'une autre forme — journalisé, jamais bloquant.
    /// </summary>
    private static XDocument? ChargerProfil(string chemin)
    {
        try
        {
            var document = XDocument.Load(chemin, LoadOptions.PreserveWhitespace);
            if (document.Root?.Name == "Profile") return document;
            JournalService.Ecrire($"Profil {Path.GetFileName(chemin)} : pas un profil VoiceAttack en XML — laissé tel quel.");
        }
        catch (Exception ex)
        {
            JournalService.Ecrire($"Profil {Path.GetFileName(chemin)} : illisible ou compressé ({ex.GetType().Name}) — laissé tel quel.");
        }
        return null;
    }

    /// <summary>Réécrit le profil en gardant sa déclaration XML et son encodage (UTF-16 chez VoiceAttack).</summary>
    private static void EnregistrerProfil(XDocument profil, string chemin)
    {
        var encodage = profil.Declaration?.Encoding is { Length: > 0 } nom ? Encoding.GetEncoding(nom) : new UTF8Encoding(false);
        using var ecrivain = XmlWriter.Create(chemin, new XmlWriterSettings
        {
            Encoding = encodage,
            OmitXmlDeclaration = profil.Declaration == null,
        });
        profil.Save(ecrivain);
    }

    /// <summary>Ce que la synchronisation a changé dans un profil.</summary>
    public record ResultatProfil(int CommandesModifiees);
}
