/*
 * Checks the Discord sign-in side against a local HTTP server: parsing of poll answers, tier
 * matching, writing of the local id file, and recognition of the server protocol.
 */
using System.Text;

namespace BraroNo.Tests;

public class ConnexionTests
{
    [Fact]
    public async Task Le_sondage_rend_l_identifiant_ou_dit_pourquoi_pas()
    {
        // Each session name selects one answer shape: full success, waiting, an HTTP 500, and a
        // success with an empty id.
        using var serveur = new ServeurHttp(r => r.QueryString["session"] switch
        {
            "ok" => ServeurHttp.Texte(200, "SUCCESS|4242|altatia-bot:premium|synthia:lite\n"),
            "attente" => ServeurHttp.Texte(200, "WAITING"),
            "panne" => ServeurHttp.Texte(500, "erreur"),
            _ => ServeurHttp.Texte(200, "SUCCESS||synthia:lite"),
        });
        using var client = new HttpClient();

        var ok = await DiscordAuthService.SonderAuthentification(serveur.Url, "ok", client);
        Assert.Equal(new DiscordAuthService.ResultatAuth("4242", "altatia-bot:premium|synthia:lite"), ok.Resultat);

        // Every non-success, including "SUCCESS||…" with an empty id, must give a null result with
        // a non-empty diagnostic.
        foreach (var session in new[] { "attente", "panne", "sans-id" })
        {
            var sondage = await DiscordAuthService.SonderAuthentification(serveur.Url, session, client);
            Assert.Null(sondage.Resultat);
            Assert.NotEmpty(sondage.Diagnostic);
        }

        // Des connexions lancées dans la même seconde n'ont jamais la même session.
        Assert.Equal(2000, Enumerable.Range(0, 2000).Select(_ => DiscordAuthService.GenererSessionId()).Distinct().Count());
    }

    [Fact]
    public void Les_droits_reconnaissent_l_ancien_nom_du_bot()
    {
        // A right listed under the bot's former name still counts for JEANBOT, but not for another
        // bot.
        Assert.True(DiscordAuthService.ADroitAuPalier("altatia-bot:premium", "JEANBOT", "PREMIUM"));
        Assert.False(DiscordAuthService.ADroitAuPalier("altatia-bot:premium", "SYNTHIA", "PREMIUM"));
    }

    [Fact]
    public void L_identifiant_est_ecrit_nu_et_jamais_vide()
    {
        using var temp = new DossierTemp();
        // Surrounding spaces and the newline are trimmed, so the file holds exactly the four ASCII
        // bytes.
        var chemin = DiscordAuthService.EcrireIdentifiantLocal(temp["va"], "  4242 \n");
        Assert.Equal(Encoding.ASCII.GetBytes("4242"), File.ReadAllBytes(chemin));

        // A blank id throws before anything is created, so the target folder must not exist
        // afterwards.
        Assert.Throws<InvalidOperationException>(() => DiscordAuthService.EcrireIdentifiantLocal(temp["autre"], " "));
        Assert.False(Directory.Exists(temp["autre"]));
    }

    [Fact]
    public async Task Le_serveur_doit_parler_le_protocole()
    {
        // For session PROBE the server echoes the X-Page header, letting each loop pass choose the
        // page body.
        using var serveur = new ServeurHttp(r => r.QueryString["session"] == "PROBE"
            ? ServeurHttp.Texte(200, r.Headers["X-Page"] ?? "WAITING") : ServeurHttp.Texte(404, ""));
        using var client = new HttpClient();
        // WAITING and a SUCCESS line count as the protocol, while an ordinary HTML page does not.
        foreach (var (page, attendu) in new[] { ("WAITING", true), ("SUCCESS|1|", true), ("<html>Bienvenue</html>", false) })
        {
            client.DefaultRequestHeaders.Remove("X-Page");
            client.DefaultRequestHeaders.Add("X-Page", page);
            Assert.Equal(attendu, await DiagnosticService.SonderDomaine(serveur.Url, client));
        }

        // The active-server search is expected to settle on DomainMain here.
        Assert.Equal(DiagnosticService.DomainMain, (await DiagnosticService.TrouverServeurActif()).Domaine);
    }
}
