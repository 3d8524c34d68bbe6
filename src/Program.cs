/*
 * Runs the installer as a console program and reports each outcome on screen, with 0 for success
 * and 1 for a blocked or failed run. `Main` opens the log session, hands over to the elevated
 * deployment when a work file is requested, and otherwise dispatches on the first word that is not
 * an option. `Installer` chains its steps in a fixed order: find the app folder, require the app
 * to be closed, list the installed voices, stop in demo mode, pick the server, sign in through
 * Discord, compute the rights, download, deploy, report and delete the temporary folder. `Touches`
 * and `Profil` write key bindings through `ProfilJeuService` and share `Afficher` for their
 * summary.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BraroNo;

/// <summary>
/// Démarrage en console du HUB (sa fenêtre n'est pas dans ce dépôt) : les mêmes services, dans
/// l'ordre où le HUB les enchaîne, et ce que la fenêtre aurait montré, écrit à l'écran.
///
///   BraroNo [dossier VoiceAttack] [/DEMO] [/LANGUE=xx] [/APIMODE=PROD|DEV] [/HUBKEY=…]
///   BraroNo touches                  complète l'actionmaps.xml du jeu
///   BraroNo profil [disposition.xml] écrit le profil « Team RalteNia » dans les mappings du jeu
/// </summary>
public static class Program
{
    /// <summary>
    /// The session is opened before anything else so the options summary and any later failure land
    /// in the same log.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        JournalService.OuvrirSession();
        var resume = OptionsLigneDeCommande.Resume();
        JournalService.Ecrire("Options : " + resume);
        Console.WriteLine("Options : " + resume);

        // L'exemplaire élevé : il déploie, écrit ses résultats et se ferme.
        if (InstallationElevee.FichierTravailDemande() is { } travail)
        {
            // The exit code is 0 whatever the deployment gave, because per-task outcomes travel in
            // the results file written next to the work file.
            InstallationElevee.ExecuterCommeEnfant(travail);
            return 0;
        }

        // Ce qui n'est pas une option du HUB : la commande, ou le dossier de VoiceAttack.
        var mots = args.Where(a => !Regex.IsMatch(a, @"^[/-]+(DEMO|(LANGUE|APIMODE|HUBKEY|INSTALLER)=.*)$", RegexOptions.IgnoreCase)).ToList();
        // The filter above drops any argument with one or more leading slashes or dashes followed
        // by DEMO or by LANGUE=, APIMODE=, HUBKEY= or INSTALLER=, ignoring case, so "/langue=de"
        // disappears while "touches" or "D:\VA" remain.
        try
        {
            // The command words are matched case-sensitively, and any other word is taken as a
            // folder; with no word left, null reaches `Installer` and triggers auto-detection.
            // "profil" takes the second remaining word as its layout file.
            return mots.FirstOrDefault() switch
            {
                "touches" => Touches(),
                "profil" => Profil(mots.ElementAtOrDefault(1)),
                var dossier => await Installer(dossier),
            };
        }
        catch (Exception ex)
        {
            // The log gets the full exception with its stack trace, while the console shows only
            // the message.
            JournalService.Ecrire("Échec : " + ex);
            Console.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Each blocking step prints why and returns 1; demo mode returns 0 right after listing the
    /// voices.
    /// </summary>
    private static async Task<int> Installer(string? dossier)
    {
        // 1. VoiceAttack : le dossier désigné, sinon la première installation trouvée.
        var va = dossier == null
            ? DiagnosticService.DetecterVoiceAttack().Installations.FirstOrDefault()
            : DiagnosticService.EstDossierVoiceAttack(dossier) ? DiagnosticService.Decrire(Path.GetFullPath(dossier)) : null;
        // va is null either when a given folder has no VoiceAttack.exe or when detection finds no
        // installation.
        if (va == null)
        {
            Console.WriteLine("VoiceAttack n'a pas été trouvé. Désignez son dossier (celui qui contient VoiceAttack.exe) : BraroNo \"<dossier de VoiceAttack>\"");
            return 1;
        }
        Console.WriteLine($"{va.Titre} : {va.Chemin}");

        // 2. VoiceAttack doit être fermé pendant l'installation.
        var etat = DiagnosticService.EstVoiceAttackEnCours();
        if (etat.EnCours)
        {
            Console.WriteLine($"VoiceAttack est ouvert ({etat.Detail}) : fermez-le, puis relancez.");
            return 1;
        }

        // 3. Les voix déjà posées.
        var sons = SonsInstallesService.DossierSons(va.Chemin);
        // Installed packs are recognised whether the sounds are laid out as bot/tier or tier/bot.
        var packs = SonsInstallesService.Detecter(sons);
        Console.WriteLine("Voix installées : " + (packs.Count == 0 ? "aucune" : string.Join(", ", packs.Select(p => p.NomAffiche))));

        // 4. Mode démonstration : hors ligne, sans compte.
        if (OptionsLigneDeCommande.ModeDemo)
        {
            // Demo mode ends before any network call, so no server, sign-in or download is
            // touched.
            Console.WriteLine("Mode DEMO : hors ligne, sans compte — rien n'est téléchargé.");
            return 0;
        }

        // 5. Le serveur.
        var domaine = (await DiagnosticService.TrouverServeurActif()).Domaine;
        Console.WriteLine("Serveur : " + DiagnosticService.EtiquetteServeur(domaine));

        // 6. Connexion Discord : le navigateur s'ouvre, on sonde toutes les 2 s, 5 minutes au plus.
        var session = DiscordAuthService.GenererSessionId();
        var url = DiscordAuthService.UrlConnexion(domaine, session);
        Console.WriteLine("Connectez-vous avec Discord : " + url);
        DiscordAuthService.OuvrirNavigateur(url);
        using var client = new HttpClient();
        // The deadline is checked only after an unsuccessful probe, so the total wait can exceed 5
        // minutes by one probe plus one 2 s delay.
        var limite = DateTime.Now.AddMinutes(5);
        string? dernierDiagnostic = null;
        DiscordAuthService.ResultatAuth? auth;
        // The loop exits only with a non-null auth, which the later steps dereference.
        while ((auth = await Sonder()) == null)
        {
            if (DateTime.Now > limite)
            {
                Console.WriteLine("Connexion Discord non aboutie après 5 minutes : relancez le HUB.");
                return 1;
            }
            await Task.Delay(2000);
        }

        // Logs only when the diagnostic changes, so 150 identical WAITING answers produce one log
        // line; a successful probe logs nothing.
        async Task<DiscordAuthService.ResultatAuth?> Sonder()
        {
            var sondage = await DiscordAuthService.SonderAuthentification(domaine, session, client);
            if (sondage.Resultat == null && sondage.Diagnostic != dernierDiagnostic)
                JournalService.Ecrire("Connexion : " + (dernierDiagnostic = sondage.Diagnostic));
            return sondage.Resultat;
        }

        // 7. L'identifiant Discord, pour le copilote.
        Console.WriteLine("Connecté : identifiant Discord écrit dans " + DiscordAuthService.EcrireIdentifiantLocal(va.Chemin, auth.DiscordId));

        // 8. Les droits : pour chaque copilote (ses dossiers de sons), le palier le plus haut accordé.
        var droits = SonsInstallesService.Bots
            .Select(bot => (Bot: bot, Palier: SonsInstallesService.Rangs.Reverse().FirstOrDefault(p => DiscordAuthService.ADroitAuPalier(auth.ListeBrute, bot, p))))
            .Where(d => d.Palier != null).ToList();
        // For each bot, the tiers are tried from highest to lowest, so FirstOrDefault keeps the
        // highest granted tier, and bots with none are dropped. For example, the raw entry
        // "altatia-bot:premium" grants JEANBOT at PREMIUM.
        if (droits.Count == 0)
        {
            Console.WriteLine("Accès restreint : votre compte Discord n'a accès à aucun copilote. " +
                              "Rejoignez le Discord pour obtenir votre accès : " + DiscordAuthService.InvitationDiscord);
            return 1;
        }

        // 9. Les téléchargements ; un fichier en échec est sauté.
        var temporaire = Path.Combine(Path.GetTempPath(), "brarono_packs_" + Guid.NewGuid().ToString("N")[..8]);
        // "\r" rewrites the same console line, showing a percentage when the total size is known
        // and a byte count otherwise.
        var progression = new Progress<DownloadService.Progression>(p =>
            Console.Write(p.Determinee ? $"\r  {p.Pourcentage} %   " : $"\r  {p.OctetsRecus} octets   "));
        // DoNotVerify returns the Desktop path even if that folder does not exist yet; each task
        // deploys its documentation there.
        var bureau = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify);
        var taches = new List<InstallationElevee.Tache>();
        // `palier!` is safe here because entries with no tier were filtered out above.
        foreach (var (bot, palier) in droits)
            await Telecharger($"{bot} {palier}", () => DownloadService.TelechargerPack(
                domaine, DiagnosticService.DomainBackup, bot, palier!, temporaire, progression, CancellationToken.None));
        // The single profile is queued after the packs, and result order follows task order, which
        // the file naming at step 10 relies on.
        await Telecharger(DownloadService.NomProfilUnique, () => DownloadService.TelechargerProfilUnique(
            domaine, DiagnosticService.DomainBackup, temporaire, progression, CancellationToken.None));

        // A task is added only when its download returns a path. An `EchecTelechargement` is
        // printed and skipped, while any other exception propagates to `Main` and yields exit 1.
        async Task Telecharger(string nom, Func<Task<string>> telechargement)
        {
            Console.WriteLine("Téléchargement : " + nom);
            try
            {
                taches.Add(new InstallationElevee.Tache(await telechargement(), bureau));
                Console.WriteLine();
            }
            catch (EchecTelechargement ex)
            {
                Console.WriteLine();
                Console.WriteLine("  " + ex.Message);
            }
        }

        if (taches.Count == 0)
        {
            Console.WriteLine("Aucun fichier reçu : rien à installer.");
            return 1;
        }

        // 10. L'installation, puis ce que la synchronisation des touches a donné.
        try
        {
            // Each result lines up by index with its task, and a failed task carries its exception
            // type and message in Erreur instead of throwing.
            var resultats = InstallationElevee.Installer(va.Chemin, taches, sons);
            for (var i = 0; i < resultats.Count; i++)
            {
                var r = resultats[i];
                // Results beyond the task count are labelled "installation".
                var nom = i < taches.Count ? Path.GetFileName(taches[i].Zip) : "installation";
                Console.WriteLine($"{nom} : " + (r.Erreur ?? $"{r.Sons} son(s), {r.Profils} profil(s), Bureau : {r.DossierBureau ?? "rien"}" +
                                                 (r.SauvegardePreservee ? ", sauvegarde préservée" : "")));
            }
            // The key-sync summary is shown only if at least one task succeeded, with counts read
            // from the last result and the motif explaining zero counts when actionmaps.xml is
            // absent.
            if (resultats.Any(r => r.Erreur == null))
            {
                var dernier = resultats[^1];
                var motif = TouchesStarCitizenService.TrouverActionmaps() == null ? "Star Citizen introuvable" : null;
                Console.WriteLine(SynchroApresInstallation.Message(
                    new SynchroApresInstallation.Bilan(dernier.ProfilsSynchronises, dernier.CommandesSynchronisees, motif)));
            }
            return 0;
        }
        finally
        {
            // Cleanup errors are swallowed so a locked file cannot turn a finished installation
            // into a failure.
            try { Directory.Delete(temporaire, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Finding no game settings still exits 0, unlike `Profil`; bilan is filled whenever a path is
    /// returned.
    /// </summary>
    private static int Touches()
    {
        var chemin = ProfilJeuService.EcrireDansActionmaps(out var bilan);
        if (chemin == null)
        {
            Console.WriteLine("Aucun réglage de Star Citizen trouvé sur cet ordinateur : rien n'a été écrit.");
            return 0;
        }
        Console.WriteLine("Réglages du jeu : " + chemin);
        Afficher(bilan!);
        return 0;
    }

    /// <summary>
    /// Without a layout file, `Fabriquer` receives an empty string. The profile is written UTF-8
    /// without a BOM, replacing any file with the same name.
    /// </summary>
    private static int Profil(string? disposition)
    {
        var dossier = ProfilJeuService.TrouverDossierMappings();
        if (dossier == null)
        {
            Console.WriteLine("Star Citizen n'a pas été trouvé sur cet ordinateur : aucun profil écrit.");
            return 1;
        }
        var (xml, bilan) = ProfilJeuService.Fabriquer(disposition == null ? "" : File.ReadAllText(disposition));
        Directory.CreateDirectory(dossier);
        var chemin = Path.Combine(dossier, ProfilJeuService.NomFichier);
        File.WriteAllText(chemin, xml, new UTF8Encoding(false));
        Console.WriteLine("Profil écrit : " + chemin);
        Afficher(bilan);
        return 0;
    }

    /// <summary>
    /// Prints the size of each of the five lists in the bilan.
    /// </summary>
    private static void Afficher(ProfilJeuService.Bilan bilan) =>
        Console.WriteLine($"Touches posées : {bilan.Posees.Count}, les vôtres conservées : {bilan.Respectees.Count}, " +
                          $"heurts : {bilan.Heurts.Count}, replis : {bilan.Replis.Count}, sans solution : {bilan.SansSolution.Count}");
}
