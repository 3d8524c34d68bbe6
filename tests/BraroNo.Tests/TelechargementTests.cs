namespace BraroNo.Tests;

public class TelechargementTests
{
    sealed class Releve : IProgress<DownloadService.Progression>
    {
        public List<DownloadService.Progression> Vus { get; } = new();
        public void Report(DownloadService.Progression p) => Vus.Add(p);
    }

    private static Task<string> Telecharger(string principal, string secours, string destination, Releve? releve = null) =>
        DownloadService.TelechargerPack(principal, secours, "JEANBOT", "PREMIUM", destination, releve ?? new Releve(), CancellationToken.None);

    [Fact]
    public async Task Le_pack_est_telecharge_depuis_son_chemin_INSTALL()
    {
        using var temp = new DossierTemp();
        var zip = File.ReadAllBytes(Fabrique.Zip(temp["source.zip"], ("Sounds/JEANBOT/PREMIUM/a.wav", "son")));
        using var serveur = new ServeurHttp(r => r.Url!.AbsolutePath == "/INSTALL/JEANBOT/PREMIUM/JEANBOT-PREMIUM.zip" ? (200, zip) : ServeurHttp.Texte(404, ""));
        var releve = new Releve();

        var chemin = await Telecharger(serveur.Url, serveur.Url, temp["recus"], releve);

        Assert.Equal(Path.Combine(temp["recus"], "JEANBOT-PREMIUM.zip"), chemin);
        Assert.Equal(zip, File.ReadAllBytes(chemin));
        Assert.Equal(new DownloadService.Progression(100, true, zip.Length), releve.Vus[^1]);
    }

    [Fact]
    public async Task Un_echec_dit_a_l_utilisateur_quoi_faire()
    {
        using var temp = new DossierTemp();
        using var absent = new ServeurHttp(_ => ServeurHttp.Texte(404, "absent"));
        using var refuse = new ServeurHttp(_ => ServeurHttp.Texte(403, "refusé"));

        var introuvable = await Assert.ThrowsAsync<EchecTelechargement>(() => Telecharger(absent.Url, absent.Url, temp.Chemin));
        Assert.Equal(RaisonEchec.Introuvable, introuvable.Raison);

        // Un 403 sur le secours l'emporte sur le 404 du principal : la session a expiré.
        var expire = await Assert.ThrowsAsync<EchecTelechargement>(() => Telecharger(absent.Url, refuse.Url, temp.Chemin));
        Assert.Equal(RaisonEchec.AccesRefuse, expire.Raison);

        var mort = "http://127.0.0.1:" + ServeurHttp.PortLibre();
        var injoignable = await Assert.ThrowsAsync<EchecTelechargement>(() => Telecharger(mort, mort, temp.Chemin));
        Assert.Equal(RaisonEchec.Injoignable, injoignable.Raison);

        // Le pilote annule : c'est une annulation, pas un serveur injoignable.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => DownloadService.TelechargerPack(
            absent.Url, absent.Url, "JEANBOT", "PREMIUM", temp.Chemin, new Releve(), new CancellationToken(true)));
        Assert.Empty(Directory.GetFiles(temp.Chemin));
    }
}
