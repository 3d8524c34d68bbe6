// Stand-in for the HUB's server (DiagnosticService.DomainMain/DomainBackup and the /APIMODE domain of
// OptionsLigneDeCommande), which these machines cannot reach. HTTPS on 127.0.0.1:443 with a
// self-signed certificate for raltenia.example and serveur-licences.example, also written as a PEM.
//   auth.php?action=login&setup_session=X  stands in for the Discord sign-in: session X is signed in
//                                          with the Discord id given at start
//   check_tier.php?[key=…&]session=X       WAITING until X is signed in, then SUCCESS|<id>| with no
//                                          rights: a licence server's stand-in never grants a tier
//   INSTALL/… and PROFIL/…                 the files under the folder given at start, same paths
// Usage: dotnet Serveur.dll <discord id> <files folder> <pem file to write>
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

string discordId = args[0], dossier = Path.GetFullPath(args[1]), pem = args[2];

using var cle = RSA.Create(2048);
var demande = new CertificateRequest("CN=raltenia.example", cle, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var noms = new SubjectAlternativeNameBuilder();
noms.AddDnsName("raltenia.example");
noms.AddDnsName("serveur-licences.example");
demande.CertificateExtensions.Add(noms.Build());
demande.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
using var certificat = demande.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
File.WriteAllText(pem, certificat.ExportCertificatePem());

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(certificat)));
var app = builder.Build();
var connectees = new ConcurrentDictionary<string, bool>();

app.MapGet("/auth.php", (string? setup_session) =>
{
    if (string.IsNullOrEmpty(setup_session)) return Results.BadRequest();
    connectees[setup_session] = true;
    return Results.Content("<p>Connecté avec Discord. Vous pouvez revenir au HUB.</p>", "text/html; charset=utf-8");
});
app.MapGet("/check_tier.php", (string? session) =>
    connectees.ContainsKey(session ?? "") ? $"SUCCESS|{discordId}|" : "WAITING");
app.MapGet("/INSTALL/{**chemin}", (string chemin) => Fichier("INSTALL", chemin));
app.MapGet("/PROFIL/{**chemin}", (string chemin) => Fichier("PROFIL", chemin));
app.Run();

IResult Fichier(string racine, string chemin)
{
    var fichier = Path.GetFullPath(Path.Combine(dossier, racine, chemin));
    return fichier.StartsWith(dossier + Path.DirectorySeparatorChar) && File.Exists(fichier)
        ? Results.File(fichier, "application/octet-stream")
        : Results.NotFound();
}
