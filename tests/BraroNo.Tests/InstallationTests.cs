/*
 * Exercises deployment end to end: extracting a pack into the app, sound and Desktop folders,
 * per-task results with the plugin copy, detection and cleanup of installed voices, recognition of
 * the app folder, and the elevated child run in a separate process through its work file.
 */
using System.Diagnostics;
using System.Text.Json;

namespace BraroNo.Tests;

public class InstallationTests
{
    /// <summary>
    /// The player's backup profile, which a pack also ships and which deployment must never
    /// overwrite.
    /// </summary>
    private const string Sauvegarde = "Sauvegarde de commande-Profile.vap";

    /// <summary>
    /// Builds a zip holding one sound under Sounds/bot/tier, two profiles including a backup copy,
    /// and a readme meant for the Desktop.
    /// </summary>
    private static string Pack(DossierTemp temp, string nom) => Fabrique.Zip(temp[nom],
        ("Pack/Sounds/JEANBOT/PREMIUM/bonjour.wav", "son"),
        ("Pack/Profiles/copilote.vap", "profil"),
        ("Pack/Profiles/" + Sauvegarde, "celle du pack"),
        ("Pack/LISEZMOI.txt", "à lire"));

    [Fact]
    public void Le_pack_se_deploie_sans_perdre_la_sauvegarde_du_pilote()
    {
        using var temp = new DossierTemp();
        Directory.CreateDirectory(temp["va/Profiles"]);
        File.WriteAllText(temp["va/Profiles/" + Sauvegarde], "la mienne");
        Directory.CreateDirectory(temp["sons/DEMO/JEANBOT"]);
        File.WriteAllText(temp["sons/DEMO/JEANBOT/ancien.wav"], "vieux");
        Directory.CreateDirectory(temp["Bureau/Documentation"]);
        File.WriteAllText(temp["Bureau/Documentation/Assistant Altatia-Bot.html"], "ancienne doc");

        // The setup above gives a prior backup, old DEMO voices of the same bot and an outdated
        // documentation page.
        var resultat = ExtractionService.Deployer(Pack(temp, "JEANBOT-PREMIUM.zip"), temp["va"], temp["Bureau"], temp["sons"]);

        // Expected counts are 1 sound and 2 profiles, with the Desktop folder and the
        // backup-preserved flag set.
        Assert.Equal(new ExtractionService.ResultatExtraction(1, 2, temp["Bureau"], true), resultat);
        Assert.True(File.Exists(temp["sons/JEANBOT/PREMIUM/bonjour.wav"]));
        Assert.False(Directory.Exists(temp["sons/DEMO"]));
        Assert.True(File.Exists(temp["va/Profiles/copilote.vap"]));
        Assert.Equal("la mienne", File.ReadAllText(temp["va/Profiles/" + Sauvegarde]));
        Assert.Equal("à lire", File.ReadAllText(temp["Bureau/LISEZMOI.txt"]));
        Assert.False(File.Exists(temp["Bureau/Documentation/Assistant Altatia-Bot.html"]));

        // A corrupt archive must throw InvalidDataException and leave the player's backup
        // untouched.
        File.WriteAllText(temp["casse.zip"], "pas une archive");
        Assert.ThrowsAny<InvalidDataException>(() => ExtractionService.Deployer(temp["casse.zip"], temp["va"], temp["Bureau"]));
        Assert.Equal("la mienne", File.ReadAllText(temp["va/Profiles/" + Sauvegarde]));
    }

    [Fact]
    public void L_installation_rend_un_resultat_par_pack_et_depose_le_plugin()
    {
        using var temp = new DossierTemp();
        // The plugin files are placed under the app base so `Installer` has something to copy,
        // then deleted in the finally so other tests see no plugin.
        var plugin = Path.Combine(AppContext.BaseDirectory, "Assets", "plugin");
        Directory.CreateDirectory(plugin);
        try
        {
            foreach (var f in new[] { "RalteNiaLicence.dll", "RalteNiaLicence.deps.json", "RalteNiaLicence.runtimeconfig.json" })
                File.WriteAllText(Path.Combine(plugin, f), f);

            // One good pack and one missing zip must give two results, with the failure reported
            // in Erreur rather than thrown.
            var resultats = InstallationElevee.Installer(temp["va"],
                [new(Pack(temp, "JEANBOT-PREMIUM.zip"), temp["Bureau"]), new(temp["absent.zip"], temp["Bureau"])]);

            Assert.Equal(2, resultats.Count);
            Assert.Null(resultats[0].Erreur);
            Assert.StartsWith("FileNotFoundException : ", resultats[1].Erreur);
            Assert.Equal(3, Directory.GetFiles(temp["va/Apps/RalteNia - Controle du rang"]).Length);
        }
        finally
        {
            Directory.Delete(plugin, true);
        }
        // With no plugin files present, nothing is copied and the count is 0.
        Assert.Equal(0, PluginRangService.Installer(temp["autre"]));
    }

    [Fact]
    public void Les_voix_installees_sont_reconnues_dans_les_deux_organisations()
    {
        using var temp = new DossierTemp();
        // Both layouts plus a DEMO tier are set up, and the empty SYNTHIA/LITE folder is expected
        // to be ignored.
        foreach (var dossier in new[] { "JEANBOT/PREMIUM", "PREMIUM/JEANBOT", "DEMO/JEANBOT" })
        {
            Directory.CreateDirectory(temp[dossier]);
            File.WriteAllText(Path.Combine(temp[dossier], "voix.wav"), "son");
        }
        Directory.CreateDirectory(temp["SYNTHIA/LITE"]);
        // The two PREMIUM folders get different dates so the merged entry can show which one it
        // keeps.
        Directory.SetLastWriteTime(temp["JEANBOT/PREMIUM"], new DateTime(2026, 1, 1));
        Directory.SetLastWriteTime(temp["PREMIUM/JEANBOT"], new DateTime(2026, 6, 1));

        var packs = SonsInstallesService.Detecter(temp.Chemin);

        // bot/tier and tier/bot merge into one PREMIUM entry, listed after DEMO, and the entry
        // carries the newer date.
        Assert.Equal(["Altatia-Bot DEMO", "Altatia-Bot PREMIUM"], packs.Select(p => p.NomAffiche));
        Assert.Equal(new DateTime(2026, 6, 1), packs[1].Date);
    }

    [Fact]
    public void Le_menage_ne_retire_que_les_voix_du_bot_installe()
    {
        using var temp = new DossierTemp();
        foreach (var dossier in new[] { "DEMO/JEANBOT", "PREMIUM/JEANBOT", "JEANBOT/PREMIUM", "JEANBOT/LITE", "DEMO/SYNTHIA" })
        {
            Directory.CreateDirectory(temp[dossier]);
            File.WriteAllText(Path.Combine(temp[dossier], "voix.wav"), "son");
        }

        // An unknown bot removes nothing, while JEANBOT removes all four of its folders across
        // tiers and layouts and keeps the other bot's voices.
        Assert.Equal(0, SonsInstallesService.NettoyerAvantInstallation(temp.Chemin, "INCONNU", "PREMIUM"));
        Assert.Equal(4, SonsInstallesService.NettoyerAvantInstallation(temp.Chemin, "JEANBOT", "PREMIUM"));

        Assert.Equal(["DEMO/SYNTHIA"], Directory.GetFiles(temp.Chemin, "*.wav", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(temp.Chemin, Path.GetDirectoryName(f)!)).Order());
        // The PREMIUM parent, emptied by the cleanup, is removed as well.
        Assert.False(Directory.Exists(temp["PREMIUM"]));
    }

    [Fact]
    public void Le_dossier_VoiceAttack_se_reconnait_a_son_executable()
    {
        using var temp = new DossierTemp();
        Directory.CreateDirectory(temp["VoiceAttack 2"]);
        File.WriteAllText(temp["VoiceAttack 2/VoiceAttack.exe"], "");

        // The folder is recognised by its executable, and the title is built from the chosen
        // folder; a folder without the executable is rejected.
        Assert.True(DiagnosticService.EstDossierVoiceAttack(temp["VoiceAttack 2"]));
        Assert.Equal("VoiceAttack V2 — dossier que vous avez désigné", DiagnosticService.Decrire(temp["VoiceAttack 2"]).Titre);
        Assert.False(DiagnosticService.EstDossierVoiceAttack(temp.Chemin));
    }

    [Fact]
    public void Un_fichier_de_travail_illisible_rend_quand_meme_un_resultat()
    {
        using var temp = new DossierTemp();
        File.WriteAllText(temp["travail.json"], "pas du json");

        // Even a work file that is not JSON must yield a results file with a single error entry.
        InstallationElevee.ExecuterCommeEnfant(temp["travail.json"]);

        var resultats = JsonSerializer.Deserialize<List<InstallationElevee.Resultat>>(File.ReadAllText(temp["travail.json.resultats.json"]))!;
        Assert.NotNull(Assert.Single(resultats).Erreur);
    }

    [Fact]
    public void L_exemplaire_eleve_deploie_et_ecrit_ses_resultats()
    {
        using var temp = new DossierTemp();
        // HOME is redirected and XDG_DATA_HOME removed so the child's log lands under
        // home/.local/share/BraroNo.
        Directory.CreateDirectory(temp["home/.local/share"]);
        var travail = temp["travail.json"];
        File.WriteAllText(travail, JsonSerializer.Serialize(new
        {
            DossierApp = temp["va"],
            Taches = new[] { new { Zip = Pack(temp, "JEANBOT-PREMIUM.zip"), DossierBureau = temp["Bureau"] }, new { Zip = temp["absent.zip"], DossierBureau = temp["Bureau"] } },
        }));
        // Runs the built program as a child with --installer= plus hub options, which must not
        // divert it from the deployment path.
        var demarrage = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "BraroNo.dll"), "--installer=" + travail, "/DEMO", "/LANGUE=de", "/HUBKEY=abc" } };
        demarrage.Environment["HOME"] = temp["home"];
        demarrage.Environment.Remove("XDG_DATA_HOME");

        using (var hub = Process.Start(demarrage)!)
            Assert.True(hub.WaitForExit(60_000));

        var resultats = JsonSerializer.Deserialize<List<InstallationElevee.Resultat>>(File.ReadAllText(travail + ".resultats.json"))!;
        // The first task deploys and the missing zip fails, and the child's log records the
        // session header and the options summary.
        Assert.Equal([true, false], resultats.Select(r => r.Erreur == null));
        var journal = File.ReadAllText(temp["home/.local/share/BraroNo/BraroNo.log"]);
        Assert.Contains("BraroNo — session du", journal);
        Assert.Contains("mode DEMO (hors ligne, sans compte), langue de ; clé de test fournie", journal);
    }
}
