using System.IO;
using System.Net.Http;
using Microsoft.Win32;

namespace BraroNo;

/// <summary>
/// Diagnostic du système et sélection du serveur d'accès.
///
/// Détection de VoiceAttack en chaîne large : piste déclarée par VoiceAttack
/// (LastRun), Steam (manifeste et toutes les bibliothèques), Uninstall (les
/// deux vues de registre, machine et utilisateur), puis le dossier Programmes.
/// Chaque candidat est validé sur la présence de l'exécutable ; les doublons
/// et les installations sans exécutable VoiceAttack sont écartés.
/// </summary>
public static class DiagnosticService
{
    /// <summary>Domaine principal.</summary>
    public const string DomainMain = "https://raltenia.example";

    public const string DomainBackup = "https://raltenia.example";

    /// <summary>
    /// Registre de désinstallation (pour retrouver VoiceAttack où qu'il soit).
    /// </summary>
    private const string CheminDesinstallation = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

    /// <summary>
    /// Étiquette affichée pour un domaine : le domaine tel quel.
    /// </summary>
    public static string EtiquetteServeur(string domaine)
    {
        return domaine;
    }

    /// <summary>
    /// (Re)cherche VoiceAttack sur le disque et dit si tout est en place.
    /// Réinterroge toujours la machine : on ne peut pas se fier à un statut
    /// déjà en mémoire puisque l'utilisateur peut installer ou déplacer
    /// VoiceAttack à tout moment.
    /// </summary>
    public static ResultatVoiceAttack DetecterVoiceAttack()
    {
        List<InstallationVoiceAttack> installations = ToutesLesInstallations();
        // With no installation, the usual Program Files path is still returned so the caller has a
        // path to show. Trouve stays false to tell the two cases apart.
        string cheminPrincipal = installations.Count > 0
            ? installations[0].Chemin
            : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\VoiceAttack";

        // La mise à jour est considérée installée si le sous-dossier de sons
        // du HUB existe dans l'installation principale.
        bool miseAJourInstallee = installations.Count > 0
            && Directory.Exists(Path.Combine(cheminPrincipal, "Sounds", "RALTENIA"));

        return new ResultatVoiceAttack(
            Trouve: installations.Count > 0,
            Chemin: cheminPrincipal,
            MiseAJour: miseAJourInstallee,
            Installations: installations);
    }

    /// <summary>
    /// Toutes les installations de VoiceAttack réellement présentes sur la
    /// machine, la plus évidente en premier (Steam et versions majeures
    /// récentes d'abord).
    /// </summary>
    public static List<InstallationVoiceAttack> ToutesLesInstallations()
    {
        List<InstallationVoiceAttack> trouvees = new List<InstallationVoiceAttack>();
        HashSet<string> deja = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The order of these calls sets priority. A folder found by several sources keeps the
        // origin of the first source that reports it. Moving a call changes the "Origine", and
        // through it the Steam flag and the title shown.
        void Ajouter(IEnumerable<string> chemins, string origine)
        {
            foreach (string chemin in chemins)
            {
                // The set compares paths case-insensitively, so "C:\VoiceAttack" and
                // "c:\voiceattack" count once. Every source already strips a trailing separator,
                // so "C:\VA\" and "C:\VA" also collapse into one entry.
                if (!deja.Add(chemin))
                {
                    continue;
                }

                trouvees.Add(Decrire(chemin, origine));
            }
        }

        // 1) VoiceAttack déclare lui-même son dossier d'installation.
        Ajouter(CandidatsDeclaresParVoiceAttack(), "Déclaré par VoiceAttack");

        // 2) Version Steam : son dossier n'est pas constant, on lit le
        // manifeste de l'appli dans chaque bibliothèque.
        Ajouter(CandidatsManifesteSteam(), "Installé par Steam");

        // 3) Bibliothèques Steam connues (libraryfolders.vdf).
        Ajouter(CandidatsSteam(), "Bibliothèque Steam");

        // 4) Entrées de désinstallation Windows, dans les deux vues de registre.
        Ajouter(CandidatsDesinstallation(), "Installation Windows");

        // 5) Dossier Programmes habituel.
        Ajouter(CandidatsProgramFiles(), "Dossier Programmes");

        // Steam d'abord, puis les versions majeures récentes.
        return trouvees
            .OrderBy(i => i.Steam ? 0 : 1)
            .ThenByDescending(i => i.Majeure)
            .ToList();
    }

    /// <summary>
    /// Versions de VoiceAttack inscrites au registre, la plus récente en
    /// premier. VoiceAttack écrit sa configuration sous
    /// HKCU\Software\VoiceAttack.com\&lt;version&gt;\ (ex. « VoiceAttack2 »).
    /// </summary>
    private static List<string> VersionsDeclarees()
    {
        // Any registry error, or a key with no matching subkey, falls through to the fixed names
        // below. Callers therefore always get at least two names to try.
        try
        {
            using RegistryKey? cleVoiceAttack = Registry.CurrentUser.OpenSubKey("Software\\VoiceAttack.com");
            if (cleVoiceAttack != null)
            {
                // Only subkeys whose names start with "VoiceAttack" are kept, highest major number
                // first. That way the newest version's LastRun is read first.
                List<string> versions = cleVoiceAttack.GetSubKeyNames()
                    .Where(n => n.StartsWith("VoiceAttack", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(NumeroMajeur)
                    .ToList();
                if (versions.Count > 0)
                {
                    return versions;
                }
            }
        }
        catch
        {
        }

        // Noms historiques, en secours si l'inscription a changé.
        return new List<string> { "VoiceAttack2", "VoiceAttack" };
    }

    /// <summary>Numéro majeur contenu dans un nom de version (VoiceAttack2 → 2).</summary>
    private static int NumeroMajeur(string nomCle)
    {
        string chiffres = new string(nomCle.Where(char.IsDigit).ToArray());
        // All digits in the name are joined together, so "VoiceAttack10" gives 10. A name with no
        // digit, such as "VoiceAttack", gives 1, so it sorts below "VoiceAttack2".
        return int.TryParse(chiffres, out int n) ? n : 1;
    }

    /// <summary>
    /// Chemins déclarés par VoiceAttack lui-même, dans HKCU\Software\
    /// VoiceAttack.com\&lt;version&gt;\LastRun (VAFolder = dossier d'installation)
    /// et HKCU\Software\VoiceAttack.com\&lt;version&gt; (InstallPath).
    /// </summary>
    private static IEnumerable<string> CandidatsDeclaresParVoiceAttack()
    {
        List<string> candidats = new List<string>();

        foreach (string version in VersionsDeclarees())
        {
            // Each version is checked in two places: LastRun\VAFolder first, then InstallPath on
            // the version key itself. Both can add the same folder; Ajouter removes the duplicate.
            foreach ((string cle, string valeur) in new[]
            {
                ($"Software\\VoiceAttack.com\\{version}\\LastRun", "VAFolder"),
                ($"Software\\VoiceAttack.com\\{version}", "InstallPath")
            })
            {
                try
                {
                    using RegistryKey? cleRegistre = Registry.CurrentUser.OpenSubKey(cle);
                    string? brut = cleRegistre?.GetValue(valeur) as string;
                    if (string.IsNullOrWhiteSpace(brut))
                    {
                        continue;
                    }

                    if (DepuisChemin(brut) is { } candidat)
                    {
                        candidats.Add(candidat);
                    }
                }
                catch
                {
                }
            }
        }

        return candidats;
    }

    /// <summary>
    /// Dossier « Apps » réel d'une installation, depuis
    /// HKCU\Software\VoiceAttack.com\&lt;version&gt;\LastRun\AppsFolder.
    ///
    /// VoiceAttack permet de déplacer son dossier Apps ; une copie supposée
    /// dans **dossier VoiceAttack** + "\Apps" irait alors dans un dossier que
    /// VoiceAttack n'utilise plus.
    ///
    /// Renvoie le dossier SEULEMENT s'il diffère du dossier Apps standard
    /// (null sinon, donc null si rien n'est déclaré).
    ///
    /// <paramref name="dossierInstallation"/> doit correspondre au VAFolder que
    /// VoiceAttack déclare lui-même dans le registre.
    /// </summary>
    public static string? DossierAppsDeclare(string? dossierInstallation)
    {
        if (string.IsNullOrWhiteSpace(dossierInstallation))
        {
            return null;
        }

        // Both sides go through the same trailing-separator trim and are compared ignoring case.
        // This means "C:\VA\" declared in the registry matches "C:\VA" passed in.
        string attendu = SansAntislashFinal(dossierInstallation);

        foreach (string version in VersionsDeclarees())
        {
            try
            {
                using RegistryKey? cle = Registry.CurrentUser.OpenSubKey($"Software\\VoiceAttack.com\\{version}\\LastRun");
                if (cle == null)
                {
                    continue;
                }

                // On n'utilise QUE l'installation repérée.
                string? vaFolder = cle.GetValue("VAFolder") as string;
                if (string.IsNullOrWhiteSpace(vaFolder)
                    || !SansAntislashFinal(vaFolder).Equals(attendu, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string? appsFolder = cle.GetValue("AppsFolder") as string;
                if (string.IsNullOrWhiteSpace(appsFolder))
                {
                    // Once the matching installation has been found, a missing AppsFolder ends the
                    // search with null. The other versions are not consulted.
                    return null;
                }

                string apps = SansAntislashFinal(appsFolder);

                // Dossier standard : aucun intérêt particulier.
                if (apps.Equals(Path.Combine(attendu, "Apps"), StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                return apps;
            }
            catch (Exception)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Dossier « Sounds » réel d'une installation, depuis
    /// HKCU\Software\VoiceAttack.com\&lt;version&gt;\LastRun\SoundsFolder.
    /// Même logique que <see cref="DossierAppsDeclare"/> : VoiceAttack permet de
    /// déplacer ce dossier, et le pack de sons du HUB doit alors aller au bon
    /// endroit.
    ///
    /// Comme pour <see cref="DossierAppsDeclare"/>, renvoie le dossier SEULEMENT
    /// s'il diffère du dossier Sounds standard.
    /// </summary>
    public static string? DossierSonsDeclare(string? dossierInstallation)
    {
        if (string.IsNullOrWhiteSpace(dossierInstallation))
        {
            return null;
        }

        string attendu = SansAntislashFinal(dossierInstallation);

        foreach (string version in VersionsDeclarees())
        {
            try
            {
                using RegistryKey? cle = Registry.CurrentUser.OpenSubKey($"Software\\VoiceAttack.com\\{version}\\LastRun");
                if (cle == null)
                {
                    continue;
                }

                // On n'utilise QUE l'installation repérée.
                string? vaFolder = cle.GetValue("VAFolder") as string;
                if (string.IsNullOrWhiteSpace(vaFolder)
                    || !SansAntislashFinal(vaFolder).Equals(attendu, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string? soundsFolder = cle.GetValue("SoundsFolder") as string;
                if (string.IsNullOrWhiteSpace(soundsFolder))
                {
                    // As for Apps, the matching installation without a SoundsFolder value ends the
                    // search with null.
                    return null;
                }

                string sons = SansAntislashFinal(soundsFolder);

                // Dossier standard : aucun intérêt particulier.
                if (sons.Equals(Path.Combine(attendu, "Sounds"), StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                return sons;
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Manifestes de l'app VoiceAttack installée par Steam (appid 3046550,
    /// "appmanifest_3046550.acf") : donne le nom exact du dossier du jeu.
    /// </summary>
    private static IEnumerable<string> CandidatsManifesteSteam()
    {
        List<string> candidats = new List<string>();
        foreach (string racine in RacinesSteam())
        {
            foreach (string bibliotheque in BibliothequesSteam(racine))
            {
                try
                {
                    // Only this app's manifest is read. The "installdir" value gives the exact
                    // folder name under steamapps\common, even if it was renamed.
                    string manifeste = Path.Combine(bibliotheque, "steamapps", "appmanifest_3046550.acf");
                    if (!File.Exists(manifeste))
                    {
                        continue;
                    }

                    System.Text.RegularExpressions.Match nom = System.Text.RegularExpressions.Regex.Match(
                        File.ReadAllText(manifeste), "\"installdir\"\\s*\"([^\"]+)\"",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (!nom.Success)
                    {
                        continue;
                    }

                    // VDF files store backslashes doubled. Collapsing them turns "D:\\Steam" into
                    // a usable D:\Steam.
                    string dossier = nom.Groups[1].Value.Replace("\\\\", "\\").Trim();
                    if (DepuisChemin(Path.Combine(bibliotheque, "steamapps", "common", dossier)) is { } candidat)
                    {
                        candidats.Add(candidat);
                    }
                }
                catch
                {
                }
            }
        }
        return candidats;
    }

    /// <summary>
    /// Fiche détaillée d'une installation : version exacte (depuis le binaire,
    /// pas devinée au nom du dossier), date de mise à jour, provenance lisible.
    /// </summary>
    public static InstallationVoiceAttack Decrire(
        string chemin,
        string origine = "Dossier que vous avez désigné")
    {
        string? version = null;
        string? modifiee = null;

        try
        {
            string? exe = new[] { "VoiceAttack.exe", "VoiceAttack64.exe" }
                .Select(nom => Path.Combine(chemin, nom))
                .FirstOrDefault(File.Exists);
            if (exe != null)
            {
                System.Diagnostics.FileVersionInfo infos =
                    System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
                // The product version is preferred; the file version is used only when the product
                // version is null.
                string? brute = infos.ProductVersion ?? infos.FileVersion;
                if (!string.IsNullOrWhiteSpace(brute))
                {
                    version = brute.Trim();
                }

                // Date de la mise à jour : date de dernière écriture de l'exécutable.
                modifiee = File.GetLastWriteTime(exe).ToString("dd/MM/yyyy");
            }
        }
        catch
        {
        }

        bool steam = VientDeSteam(chemin, origine);
        int majeure = VersionMajeure(version, chemin);
        string titre = TitreLisible(steam, majeure, origine);

        return new InstallationVoiceAttack(
            Chemin: chemin, Origine: origine, Version: version, Modifiee: modifiee,
            Titre: titre, Steam: steam, Majeure: majeure);
    }

    private static bool VientDeSteam(string chemin, string origine)
    {
        // Origins that contain "Steam" ("Installé par Steam", "Bibliothèque Steam") mark an
        // installation as Steam even when its path has no \steamapps\ segment.
        return chemin.Contains("\\steamapps\\", StringComparison.OrdinalIgnoreCase)
            || origine.Contains("Steam", StringComparison.OrdinalIgnoreCase);
    }

    private static int VersionMajeure(string? version, string chemin)
    {
        if (!string.IsNullOrWhiteSpace(version))
        {
            // Only the leading digits of the version count. For example "2.1.5" gives 2. A zero or
            // missing version falls back to the digits in the folder name.
            string chiffres = new string(version.TrimStart().TakeWhile(char.IsDigit).ToArray());
            if (int.TryParse(chiffres, out int n) && n > 0)
            {
                return n;
            }
        }

        // In the fallback, every digit in the folder name is joined. "VoiceAttack 2" gives 2,
        // while a name with no digit gives 0, meaning the major version is unknown.
        string nom = Path.GetFileName(SansAntislashFinal(chemin)) ?? "";
        string extrait = new string(nom.Where(char.IsDigit).ToArray());
        return int.TryParse(extrait, out int nMajeure) && nMajeure > 0 ? nMajeure : 0;
    }

    private static string TitreLisible(bool steam, int majeure, string origine)
    {
        string provenance = steam
            ? "version STEAM"
            : origine.StartsWith("Dossier que vous", StringComparison.OrdinalIgnoreCase)
                ? "dossier que vous avez désigné"
                : "version SITE OFFICIEL";
        // A major version of 0 leaves out the "V" number, so an unknown version never shows as
        // "V0".
        return majeure <= 0 ? $"VoiceAttack — {provenance}" : $"VoiceAttack V{majeure} — {provenance}";
    }

    /// <summary>Un dossier est valide s'il contient l'exécutable VoiceAttack.</summary>
    private static bool DossierValide(string chemin)
    {
        return !string.IsNullOrWhiteSpace(chemin)
            && Directory.Exists(chemin)
            && (File.Exists(Path.Combine(chemin, "VoiceAttack.exe"))
                || File.Exists(Path.Combine(chemin, "VoiceAttack64.exe")));
    }

    /// <summary>VRAI si le dossier contient une installation VoiceAttack.</summary>
    public static bool EstDossierVoiceAttack(string? chemin)
    {
        return !string.IsNullOrWhiteSpace(chemin) && DossierValide(chemin);
    }

    /// <summary>
    /// Retire un "\" ou "/" final en sauvegardant la racine d'un lecteur (C:\).
    /// </summary>
    private static string SansAntislashFinal(string chemin)
    {
        string nettoye = chemin.TrimEnd();
        // The length test protects a drive root: "C:\" has length 3 and stays as it is, because
        // trimming it would give "C:", a different path. "D:\Jeux\\" has length 9 and becomes
        // "D:\Jeux". TrimEnd removes every trailing separator, not just one.
        return nettoye.Length > 3 && (nettoye.EndsWith('\\') || nettoye.EndsWith('/'))
            ? nettoye.TrimEnd('\\', '/')
            : nettoye;
    }

    /// <summary>
    /// Transforme une valeur de registre en dossier d'installation : gère un
    /// chemin pointant vers l'exe (DisplayIcon, UninstallString) et des
    /// variantes avec ou sans antislash final.
    /// </summary>
    private static string? DepuisChemin(string chemin)
    {
        // Any path that mentions ".exe" is treated as a file, so its parent folder is kept. For
        // example "C:\VA\VoiceAttack.exe" becomes "C:\VA". The result is returned only if that
        // folder actually holds a VoiceAttack executable; otherwise the result is null.
        if (chemin.Contains(".exe", StringComparison.OrdinalIgnoreCase))
        {
            chemin = Path.GetDirectoryName(chemin) ?? chemin;
        }

        chemin = SansAntislashFinal(chemin);
        return DossierValide(chemin) ? chemin : null;
    }

    /// <summary>
    /// Racines Steam possibles : ce que Steam écrit dans
    /// HKCU\Software\Valve\Steam, puis le HKLM Valve en 32 et 64 bits.
    /// </summary>
    private static IEnumerable<string> RacinesSteam()
    {
        List<string> racines = new List<string>();

        try
        {
            using RegistryKey? hkcu = Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam");
            if (hkcu?.GetValue("SteamPath") is string cheminSteam && !string.IsNullOrWhiteSpace(cheminSteam))
            {
                racines.Add(cheminSteam);
            }
        }
        catch
        {
        }

        foreach (RegistryView vue in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            try
            {
                using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vue);
                using RegistryKey? steam = hklm.OpenSubKey("SOFTWARE\\Valve\\Steam");
                if (steam?.GetValue("InstallPath") is string cheminSteam && !string.IsNullOrWhiteSpace(cheminSteam))
                {
                    racines.Add(cheminSteam);
                }
            }
            catch
            {
            }
        }

        // Slashes are normalised because the three registry sources may write the same root
        // differently, for example "c:/program files (x86)/steam" versus "C:\Program Files
        // (x86)\Steam". After that, Distinct can merge them regardless of case.
        return racines
            .Select(c => c.Replace('/', '\\').TrimEnd('\\'))
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Bibliothèques Steam : la racine est la première, puis les dossiers
    /// déclarés dans steamapps\libraryfolders.vdf (formats ancien et récent).
    /// </summary>
    private static IEnumerable<string> BibliothequesSteam(string racineSteam)
    {
        // The Steam root itself is always a library, even when libraryfolders.vdf is missing or
        // cannot be read.
        List<string> bibliotheques = new List<string> { racineSteam };

        try
        {
            string vdf = Path.Combine(racineSteam, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
            {
                System.Text.RegularExpressions.Regex chemins = new(
                    "\"(?:path|[0-9]+)\"\\s*\"([^\"]+)\"",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                foreach (System.Text.RegularExpressions.Match m in chemins.Matches(File.ReadAllText(vdf)))
                {
                    string c = m.Groups[1].Value.Replace("\\\\", "\\").Trim().TrimEnd('\\');
                    // Only values shaped like a drive path, such as "D:\Lib", are kept. Other
                    // quoted pairs that the pattern happens to match, such as numeric keys
                    // followed by non-path values, are dropped.
                    if (c.Length > 2 && c[1] == ':')
                    {
                        bibliotheques.Add(c);
                    }
                }
            }
        }
        catch
        {
        }

        return bibliotheques.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> CandidatsSteam()
    {
        List<string> candidats = new List<string>();
        foreach (string racine in RacinesSteam())
        {
            foreach (string bibliotheque in BibliothequesSteam(racine))
            {
                try
                {
                    string communs = Path.Combine(bibliotheque, "steamapps", "common");

                    // Noms habituels de l'app Steam.
                    foreach (string nom in new[] { "VoiceAttack 2", "VoiceAttack" })
                    {
                        if (DepuisChemin(Path.Combine(communs, nom)) is { } direct)
                        {
                            candidats.Add(direct);
                        }
                    }

                    // Et tout autre dossier "VoiceAttack*".
                    if (!Directory.Exists(communs))
                    {
                        continue;
                    }
                    // This pattern also finds "VoiceAttack 2" and "VoiceAttack", which were
                    // already checked above. The resulting duplicates are removed later by
                    // Ajouter's set.
                    foreach (string dossier in Directory.GetDirectories(communs, "VoiceAttack*"))
                    {
                        if (DepuisChemin(dossier) is { } candidat)
                        {
                            candidats.Add(candidat);
                        }
                    }
                }
                catch
                {
                }
            }
        }
        return candidats;
    }

    /// <summary>
    /// Extrait le chemin d'installation d'une valeur de registre Uninstall :
    /// guillemets optionnels, arguments après l'exécutable ignorés,
    /// pointage vers un .exe → on garde le chemin jusqu'au .exe.
    /// </summary>
    private static string NettoyerChemin(string brut)
    {
        string chemin = brut.Trim();

        if (chemin.StartsWith('"'))
        {
            int finGuillemets = chemin.IndexOf('"', 1);
            chemin = finGuillemets > 0 ? chemin.Substring(1, finGuillemets - 1) : chemin.Trim('"');
        }

        // Commande d'installeur : on ne garde que ce qui précède les arguments.
        int indexExe = chemin.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (indexExe >= 0)
        {
            chemin = chemin.Substring(0, indexExe + ".exe".Length);
        }

        return chemin.Trim();
    }

    /// <summary>Emplacements du registre de désinstallation (32/64 bits, machine/utilisateur).</summary>
    private static readonly (RegistryHive ruche, RegistryView vue)[] EmplacementsDesinstallation =
    {
        (RegistryHive.LocalMachine, RegistryView.Registry64),
        (RegistryHive.LocalMachine, RegistryView.Registry32),
        (RegistryHive.CurrentUser, RegistryView.Registry64),
        (RegistryHive.CurrentUser, RegistryView.Registry32)
    };

    /// <summary>
    /// VoiceAttack s'inscrit dans le registre de désinstallation Windows via
    /// son installeur. Trois éléments peuvent pointer vers le bon dossier :
    /// InstallLocation, l'icône, ou la commande de désinstallation.
    /// On scrute tous les emplacements possibles (32/64 bits, machine/utilisateur).
    /// </summary>
    private static IEnumerable<string> CandidatsDesinstallation()
    {
        List<string> candidats = new List<string>();
        foreach ((RegistryHive ruche, RegistryView vue) in EmplacementsDesinstallation)
        {
            try
            {
                using RegistryKey hive = RegistryKey.OpenBaseKey(ruche, vue);
                using RegistryKey? uninstall = hive.OpenSubKey(CheminDesinstallation);
                if (uninstall == null)
                {
                    continue;
                }

                // VoiceAttack_is1 en premier (clé standard), puis toute autre
                // clé qui se rapporte à VoiceAttack (nom ou DisplayName).
                List<string> cles = new List<string> { "VoiceAttack_is1" };
                // "VoiceAttack_is1" is left out here because it is already first in the list. If
                // that key does not exist, OpenSubKey returns null and the loop just moves on.
                cles.AddRange(uninstall.GetSubKeyNames()
                    .Where(n => !n.Equals("VoiceAttack_is1", StringComparison.OrdinalIgnoreCase)));

                foreach (string nomCle in cles)
                {
                    try
                    {
                        using RegistryKey? cle = uninstall.OpenSubKey(nomCle);
                        if (cle == null)
                        {
                            continue;
                        }

                        // Keys that name VoiceAttack neither in their key name nor in their
                        // DisplayName are skipped. This avoids opening the values of every
                        // installed program.
                        bool reference = nomCle.Contains("VoiceAttack", StringComparison.OrdinalIgnoreCase)
                            || (cle.GetValue("DisplayName") as string ?? "")
                                .Contains("VoiceAttack", StringComparison.OrdinalIgnoreCase);
                        if (!reference)
                        {
                            continue;
                        }

                        foreach (string valeur in new[] { "InstallLocation", "DisplayIcon", "UninstallString" })
                        {
                            if (cle.GetValue(valeur) is string brut && !string.IsNullOrWhiteSpace(brut))
                            {
                                if (DepuisChemin(NettoyerChemin(brut)) is { } candidat)
                                {
                                    candidats.Add(candidat);
                                    // Only the first of the three values that leads to a valid
                                    // folder is kept for each key. This way one registry entry
                                    // cannot add the same installation several times.
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        return candidats;
    }

    /// <summary>Dossier Program Files (32 bits) et (64 bits) : chemin standard.</summary>
    private static IEnumerable<string> CandidatsProgramFiles()
    {
        string[] racines =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };

        List<string> trouves = new List<string>();
        foreach (string racine in racines)
        {
            try
            {
                if (!Directory.Exists(racine))
                {
                    continue;
                }

                // "VoiceAttack" exact ET "VoiceAttack 2" / "VoiceAttack1" / etc.
                foreach (string dossier in Directory.GetDirectories(racine, "VoiceAttack*"))
                {
                    if (DossierValide(dossier))
                    {
                        trouves.Add(dossier);
                    }
                }
            }
            catch
            {
            }
        }

        return trouves;
    }

    /// <summary>
    /// VRAI si le corps de réponse appartient au protocole serveur attendu :
    /// "SUCCESS|..." ou "WAITING"/"PENDING". Une page quelconque qui répond 200
    /// n'est donc pas prise pour le serveur.
    /// </summary>
    private static bool ReponseProtocoleValide(string corps)
    {
        corps = corps.Trim();
        // The comparison is ordinal and exact. "success|x" or "WAITING " with inner spacing is
        // rejected, while surrounding whitespace was already trimmed.
        return corps.StartsWith("SUCCESS|", StringComparison.Ordinal)
               || corps == "WAITING" || corps == "PENDING";
    }

    /// <summary>
    /// Sonde un domaine via check_tier.php avec un jeton bidon. 2 s max : on
    /// préfère répondre vite plutôt que faire patienter l'utilisateur.
    /// Le corps doit en plus décrire le protocole (voir
    /// <see cref="ReponseProtocoleValide"/>).
    /// </summary>
    public static async Task<bool> SonderDomaine(string domaine, HttpClient client)
    {
        try
        {
            using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            HttpResponseMessage reponse = await client.GetAsync(
                domaine + "/check_tier.php?" + OptionsLigneDeCommande.ParametreCle + "session=PROBE", cts.Token);
            // A non-2xx status is rejected before the body is read.
            if (!reponse.IsSuccessStatusCode)
            {
                return false;
            }
            string corps = await reponse.Content.ReadAsStringAsync(cts.Token);
            return ReponseProtocoleValide(corps);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Noms de processus de VoiceAttack : "VoiceAttack" et "VoiceAttack64".
    /// On sonde les deux noms pour couvrir toutes les installations.
    /// </summary>
    public static readonly string[] ProcessusVoiceAttack = new[] { "VoiceAttack", "VoiceAttack64" };

    /// <summary>
    /// VoiceAttack tourne-t-il actuellement ? Deux indices : un processus
    /// VoiceAttack en cours, ou à défaut l'existence de son verrou nommé.
    /// </summary>
    public static EtatVoiceAttack EstVoiceAttackEnCours(string[]? processus = null)
    {
        // Injectable ; VoiceAttack.exe et VoiceAttack64.exe par défaut.
        processus ??= ProcessusVoiceAttack;

        foreach (string nom in processus)
        {
            try
            {
                System.Diagnostics.Process[] enCours =
                    System.Diagnostics.Process.GetProcessesByName(nom);
                try
                {
                    if (enCours.Length > 0)
                    {
                        // The first name with a running process ends the search, and the detail
                        // reports how many processes were found.
                        return new EtatVoiceAttack(true, "processus " + nom + ".exe en cours (" + enCours.Length + ")");
                    }
                }
                finally
                {
                    // Every Process object returned is disposed of, including when a match is
                    // found and the method returns.
                    foreach (System.Diagnostics.Process p in enCours) { p.Dispose(); }
                }
            }
            catch
            {
            }
        }

        // Vérifie L'EXISTENCE du verrou (Open), pas la possession. Ouvert et
        // tout de suite refermé — aucun handle n'est conservé.
        //
        // Les deux formes du nom sont essayées : sans préfixe et avec « Global\ ».
        foreach (string nomMutex in new[] { "VoiceAttackMutex", "Global\\VoiceAttackMutex" })
        {
            try
            {
                // TryOpenExisting only opens an existing mutex and never creates one. Disposing of
                // it right away means the check leaves no lock held.
                if (System.Threading.Mutex.TryOpenExisting(nomMutex, out System.Threading.Mutex? mutex))
                {
                    mutex.Dispose();
                    return new EtatVoiceAttack(true, "verrou « " + nomMutex + " » présent");
                }
            }
            catch
            {
            }
        }

        return new EtatVoiceAttack(false, "aucun processus VoiceAttack détecté");
    }

    /// <summary>Installation VoiceAttack trouvée sur le disque.</summary>
    public record InstallationVoiceAttack(
        string Chemin,
        string Origine,
        string? Version,
        string? Modifiee,
        string Titre = "",
        bool Steam = false,
        int Majeure = 0);

    /// <summary>Résultat de la détection VoiceAttack.</summary>
    public record ResultatVoiceAttack(
        bool Trouve,
        string Chemin,
        bool MiseAJour,
        IReadOnlyList<InstallationVoiceAttack> Installations);

    /// <summary>État de VoiceAttack au moment de l'application de la config.</summary>
    public record EtatVoiceAttack(bool EnCours, string Detail);

    /// <summary>Domaine retenu par la sélection, et s'il a été imposé.</summary>
    public record ResultatServeur(string Domaine, bool EstPrincipal, bool Impose = false);

    /// <summary>
    /// Sélection du serveur : le domaine imposé s'il y en a un, sinon le
    /// domaine principal après un ping HTTP (GET) sur check_tier.php.
    /// </summary>
    public static async Task<ResultatServeur> TrouverServeurActif()
    {
        if (OptionsLigneDeCommande.DomaineForce is string force)
        {
            // The forced domain is marked as the main one only when it is exactly equal to
            // DomainMain, using a case-sensitive comparison.
            return new ResultatServeur(force, EstPrincipal: force == DomainMain, Impose: true);
        }

        using HttpClient client = new HttpClient();
        await SonderDomaine(DomainMain, client);
        return new ResultatServeur(DomainMain, EstPrincipal: true);
    }
}
