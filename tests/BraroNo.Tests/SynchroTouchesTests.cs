namespace BraroNo.Tests;

public class SynchroTouchesTests
{
    private const string Ouvrir = "spaceship_general::v_open_all_doors";
    private const string Fermer = "spaceship_general::v_close_all_doors";

    [Fact]
    public void Apres_installation_les_copilotes_pressent_la_touche_du_pilote()
    {
        using var temp = new DossierTemp();
        var profil = Path.Combine(Directory.CreateDirectory(temp["Profiles"]).FullName, "copilote.vap");
        Fabrique.EcrireUtf16(profil, Fabrique.Profil([Fabrique.Touche(165, 107)]));

        SynchroApresInstallation.Bilan bilan;
        using (new JeuFigure(JeuFigure.Xml((Ouvrir, "kb1_o"))))
            bilan = SynchroApresInstallation.Executer(temp.Chemin);

        Assert.Equal(new SynchroApresInstallation.Bilan(1, 1, null), bilan);
        Assert.Contains("1 commande ajustée", SynchroApresInstallation.Message(bilan));
        Assert.Equal(["79"], Fabrique.CodesPresses(profil));
        // VoiceAttack écrit en UTF-16 : le profil le reste, déclaration comprise.
        var octets = File.ReadAllBytes(profil);
        Assert.Equal(new byte[] { 0xFF, 0xFE }, octets[..2]);
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?>", System.Text.Encoding.Unicode.GetString(octets[2..]));
    }

    [Fact]
    public void Sans_le_jeu_les_profils_gardent_leurs_touches()
    {
        using var temp = new DossierTemp();
        var profil = Path.Combine(Directory.CreateDirectory(temp["Profiles"]).FullName, "copilote.vap");
        Fabrique.EcrireUtf16(profil, Fabrique.Profil([Fabrique.Touche(165, 107)]));
        var avant = File.ReadAllBytes(profil);

        var bilan = SynchroApresInstallation.Executer(temp.Chemin);

        Assert.Equal(new SynchroApresInstallation.Bilan(0, 0, "Star Citizen introuvable"), bilan);
        Assert.Equal("Star Citizen n'a pas été trouvé sur cet ordinateur : vos copilotes gardent les touches d'origine du jeu.",
            SynchroApresInstallation.Message(bilan));
        Assert.Equal(avant, File.ReadAllBytes(profil));
    }

    [Fact]
    public void Deux_touches_echangees_ne_s_annulent_pas()
    {
        using var temp = new DossierTemp();
        var profil = temp["copilote.vap"];
        Fabrique.EcrireUtf16(profil, Fabrique.Profil([Fabrique.Touche(165, 107)], [Fabrique.Touche(109, 165)]));
        var reference = new Dictionary<string, string> { [Ouvrir] = "ralt+np_add", [Fermer] = "ralt+np_subtract" };
        var pilote = new Dictionary<string, string> { [Ouvrir] = "ralt+np_subtract", [Fermer] = "ralt+np_add" };

        var resultats = SynchroTouchesService.SynchroniserDossier(temp.Chemin, reference, pilote);

        Assert.Equal(2, resultats[profil].CommandesModifiees);
        Assert.Equal(["165,109", "165,107"], Fabrique.CodesPresses(profil));
    }

    [Fact]
    public void Un_profil_compresse_reste_tel_quel()
    {
        using var temp = new DossierTemp();
        var compresse = temp["compresse.vap"];
        File.WriteAllBytes(compresse, [0x78, 0x9C, 0x0B, 0xC9, 0xC8, 0x2C, 0x56, 0x00]);
        Fabrique.EcrireUtf16(temp["xml.vap"], Fabrique.Profil([Fabrique.Touche(165, 107)]));

        var resultats = SynchroTouchesService.SynchroniserDossier(temp.Chemin,
            new Dictionary<string, string> { [Ouvrir] = "ralt+np_add" }, new Dictionary<string, string> { [Ouvrir] = "o" });

        Assert.Equal(0, resultats[compresse].CommandesModifiees);
        Assert.Equal(1, resultats[temp["xml.vap"]].CommandesModifiees);
        Assert.Equal(new byte[] { 0x78, 0x9C, 0x0B, 0xC9, 0xC8, 0x2C, 0x56, 0x00 }, File.ReadAllBytes(compresse));
    }
}
