namespace BraroNo.Tests;

public class ToucheJeuTests
{
    private const string Portes = "spaceship_general::v_open_all_doors";
    private const string Avant = "spaceship_defensive::v_shield_raise_level_forward";

    [Fact]
    public void Le_profil_integre_pose_les_18_touches_du_HUB()
    {
        var (xml, bilan) = ProfilJeuService.Fabriquer("");

        Assert.DoesNotContain("\n", xml.Replace("\r\n", ""));
        Assert.StartsWith("<ActionMaps version=\"1\" optionsVersion=\"2\" rebindVersion=\"2\" profileName=\"Team RalteNia\">\r\n", xml);
        Assert.Contains("<keyboard instance=\"1\"/>", xml);
        Assert.Contains("<category label=\"@ui_CCSpaceFlight\"/>", xml);
        Assert.Matches("<action name=\"v_shield_raise_level_forward\">\\s*<rebind input=\"kb1_up\"/>", xml);
        Assert.Equal(18, bilan.Posees.Count);
    }

    [Fact]
    public void Une_disposition_exportee_garde_les_touches_du_pilote()
    {
        // La touche prévue de la fermeture des portes et les premières de réserve sont prises : son
        // repli est la touche prévue du limiteur, qui ne doit pas la recevoir aussi.
        var prises = new[] { "ralt+np_subtract", "ralt+np_7", "ralt+np_9", "ralt+np_1", "ralt+np_3", "ralt+np_0" }
            .Select((t, i) => ($"seat_general::v_essai_{i}", "kb1_" + t));
        var export = JeuFigure.Xml([("spaceship_movement::v_strafe_forward", "kb1_up"), (Portes, "kb1_o"), .. prises])
            // le jeu écrit en CRLF : les options d'un appareil non déclaré s'en vont quand même
            .Replace("profileName=\"default\">\r\n", "profileName=\"default\">\r\n  <options type=\"joystick\" instance=\"2\"/>\r\n");

        var (xml, bilan) = ProfilJeuService.Fabriquer(export);

        Assert.Contains(bilan.Replis, r => r.Action == "la croix des 5 boucliers" && r.Repli.StartsWith("ralt+up "));
        Assert.Contains((Portes, "o"), bilan.Respectees);
        Assert.Matches("<action name=\"v_strafe_forward\">\\s*<rebind input=\"kb1_up\"/>", xml);
        Assert.Matches("<action name=\"v_open_all_doors\">\\s*<rebind input=\"kb1_o\"/>\\s*</action>", xml);
        Assert.Matches("<action name=\"v_shield_raise_level_forward\">\\s*<rebind input=\"kb1_ralt\\+up\"/>", xml);
        Assert.Empty(bilan.Heurts);
        Assert.Equal(bilan.Posees.Count, bilan.Posees.Select(p => p.Touche).Distinct().Count());
        Assert.DoesNotContain("joystick", xml);
    }

    [Fact]
    public void Les_touches_s_ajoutent_au_vrai_actionmaps_une_seule_fois()
    {
        var original = JeuFigure.Xml((Portes, "kb1_o"));
        using (new JeuFigure(original))
        {
            Assert.Equal(Path.Combine(JeuFigure.Racine, "StarCitizen", "LIVE", "user", "client", "0", "Controls", "Mappings"),
                ProfilJeuService.TrouverDossierMappings());

            Assert.Equal(JeuFigure.Actionmaps, ProfilJeuService.EcrireDansActionmaps(out var bilan));
            Assert.Equal(17, bilan!.Posees.Count);
            var sauvegarde = JeuFigure.Actionmaps + ".avant-raltenia";
            Assert.Equal(original, File.ReadAllText(sauvegarde));
            var complete = File.ReadAllText(JeuFigure.Actionmaps);
            Assert.Contains("kb1_ralt+np_subtract", complete);

            ProfilJeuService.EcrireDansActionmaps(out _);
            Assert.Equal(complete, File.ReadAllText(JeuFigure.Actionmaps));

            // Une nouvelle pose ne remplace pas la sauvegarde d'origine.
            File.WriteAllText(sauvegarde, "sauvegarde d'origine");
            File.WriteAllText(JeuFigure.Actionmaps, original);
            ProfilJeuService.EcrireDansActionmaps(out _);
            Assert.Equal("sauvegarde d'origine", File.ReadAllText(sauvegarde));
        }

        Assert.Null(ProfilJeuService.EcrireDansActionmaps(out var aucun));
        Assert.Null(aucun);
    }

    [Fact]
    public void Le_clavier_du_pilote_ne_retient_que_ses_touches_clavier()
    {
        using var temp = new DossierTemp();
        File.WriteAllText(temp["actionmaps.xml"], JeuFigure.Xml(
            (Portes, "kb1_o"), (Avant, "kb1_ "), ("spaceship_general::v_close_all_doors", "js1_button3")));

        var clavier = TouchesStarCitizenService.ClavierDuPilote(TouchesStarCitizenService.ChargerReference(null), temp["actionmaps.xml"]);

        Assert.Equal(new Dictionary<string, string> { [Portes] = "o" }, clavier);
    }
}
