namespace BraroNo.Tests;

public class ResolutionTests
{
    [Fact]
    public void Le_profil_pose_sur_le_Bureau_prend_la_taille_de_l_ecran()
    {
        using var temp = new DossierTemp();
        var zip = Fabrique.Zip(temp["Team-Altatia-Bot.zip"],
            ("Profiles/mobiglas.vap", Fabrique.Profil([Fabrique.Entier("MobiGlasLargeur", 1920), Fabrique.Entier("MobiGlasHauteur", 1080)])));

        ExtractionService.Deployer(zip, temp["va"], temp["Bureau"]);

        var bureau = File.ReadAllText(Path.Combine(temp["Bureau"], "mobiglas.vap"));
        Assert.Contains("<ConditionSetName>MobiGlasLargeur</ConditionSetName><X>2560</X>", bureau);
        Assert.Contains("<ConditionSetName>MobiGlasHauteur</ConditionSetName><X>1440</X>", bureau);
    }

    [Fact]
    public void Une_seconde_adaptation_ne_change_rien()
    {
        using var temp = new DossierTemp();
        Fabrique.EcrireUtf16(temp["mobiglas.vap"], Fabrique.Profil([Fabrique.Entier("MobiGlasLargeur", 800)]));
        File.WriteAllBytes(temp["compresse.vap"], [0x78, 0x9C, 0x01, 0x02]);
        Assert.Equal(1, ResolutionMobiGlassService.Adapter(temp.Chemin));
        var apres = File.ReadAllBytes(temp["mobiglas.vap"]);

        Assert.Equal(0, ResolutionMobiGlassService.Adapter(temp.Chemin));
        Assert.Equal(apres, File.ReadAllBytes(temp["mobiglas.vap"]));
        Assert.Equal(new byte[] { 0x78, 0x9C, 0x01, 0x02 }, File.ReadAllBytes(temp["compresse.vap"]));
    }
}
