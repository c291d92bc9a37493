/*
 * xUnit tests that run DorlaTra.exe under Mono, each in its own temporary folder, and check which
 * dialog it shows and which files it leaves behind. The constructor copies the built DorlaTra.exe
 * and Ambidata.Updater.zip from the same build configuration into that folder, and Dispose deletes
 * the folder. Each test follows the same path: it seeds files, then Iniciar writes
 * DorlaTra.exe.config and starts the process. Responder then reads the dialog text and answers it,
 * Terminar waits for the exit, and the asserts check the folders, the db.config contents or the
 * updater's marker file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DorlaTra.Tests
{
    // Each test starts DorlaTra.exe under Mono, in a fresh folder, on the X display of DISPLAY,
    // reads its dialog with Ctrl+C and the clipboard, and answers it with keys.
    public class DorlaTraTestes : IDisposable
    {
        /// <summary>
        /// BaseDirectory ends in a separator, so four levels up from
        /// .../tests/bin/Debug/&lt;framework&gt;/ is the repository root.
        /// </summary>
        static readonly string Raiz = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// For .../bin/Debug/&lt;framework&gt;/ this gives Debug, so the program under test comes
        /// from the same build configuration as the tests.
        /// </summary>
        static readonly string Configuracao = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder.
        /// </summary>
        readonly string pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dorlatra-" + Guid.NewGuid())).FullName;

        public DorlaTraTestes()
        {
            File.Copy(Path.Combine(Raiz, "src/bin", Configuracao, "net48/DorlaTra.exe"), Path.Combine(pasta, "DorlaTra.exe"));
            File.Copy(Path.Combine(Raiz, "stubs/Ambidata.Updater/bin", Configuracao, "net48/Ambidata.Updater.zip"), Path.Combine(pasta, "Ambidata.Updater.zip"));
        }

        public void Dispose() => Directory.Delete(pasta, true);

        /// <summary>
        /// For example, Caminho("Logs", "readme.txt") gives pasta/Logs/readme.txt.
        /// </summary>
        string Caminho(params string[] partes) => Path.Combine(partes.Prepend(pasta).ToArray());

        Process Iniciar(string linguagem, string troia = "0", string trabalho = null)
        {
            // The config has to exist before the start, and linguagem and troia go into the XML as
            // they are; a troia of "1" makes DorlaTra rewrite db.config.
            File.WriteAllText(Caminho("DorlaTra.exe.config"), "<configuration><appSettings><add key=\"Linguagem\" value=\"" + linguagem
                + "\" /><add key=\"Troia\" value=\"" + troia + "\" /></appSettings></configuration>");
            // From another working folder it runs as the unprivileged user nobody, since root ignores permissions.
            var inicio = trabalho == null ? new ProcessStartInfo("mono", "DorlaTra.exe") { WorkingDirectory = pasta }
                : new ProcessStartInfo("setpriv", "--reuid=65534 --regid=65534 --clear-groups mono " + Caminho("DorlaTra.exe")) { WorkingDirectory = trabalho };
            inicio.Environment["MONO_IOMAP"] = "all";
            inicio.RedirectStandardOutput = inicio.RedirectStandardError = true;
            return Process.Start(inicio);
        }

        /// <summary>
        /// Runs a program and returns its standard output; ArgumentList passes each argument whole,
        /// so a regex with ^ and $ needs no shell quoting.
        /// </summary>
        static string Correr(string programa, params string[] argumentos)
        {
            var inicio = new ProcessStartInfo(programa) { RedirectStandardOutput = true };
            foreach (string argumento in argumentos)
            {
                inicio.ArgumentList.Add(argumento);
            }
            using var processo = Process.Start(inicio);
            // Reading all output before WaitForExit stops a full pipe from blocking the child.
            string saida = processo.StandardOutput.ReadToEnd();
            processo.WaitForExit();
            return saida;
        }

        // Waits for the dialog titled titulo, returns what Ctrl+C copies of it and presses teclas.
        // Below the root window, which has no name either, the dialog is the last window listed.
        static string Responder(string titulo, params string[] teclas)
        {
            // The loop makes 100 tries, 300 ms apart, so it gives up after roughly 30 seconds plus
            // the time the commands take.
            for (int tentativa = 0; tentativa < 100; tentativa++, Thread.Sleep(300))
            {
                // The anchored pattern matches only a window named exactly titulo; with "" it also
                // matches the root window.
                string[] janelas = Correr("xdotool", "search", "--onlyvisible", "--maxdepth", "1", "--name", "^" + titulo + "$").Split('\n', StringSplitOptions.RemoveEmptyEntries);
                // An empty title needs two matches, since one of them is the root window.
                if (janelas.Length > (titulo == "" ? 1 : 0))
                {
                    Correr("xdotool", "key", "--window", janelas.Last(), "ctrl+c");
                    // The pause gives the dialog time to fill the clipboard before xclip reads it.
                    Thread.Sleep(500);
                    string texto = Correr("xclip", "-o", "-selection", "clipboard");
                    // The keys go to the same window; Return takes the default button, and Tab
                    // then Return moves to the second button, which these tests use as the No
                    // answer.
                    Correr("xdotool", new[] { "key", "--window", janelas.Last() }.Concat(teclas).ToArray());
                    return texto;
                }
            }
            throw new TimeoutException(titulo);
        }

        /// <summary>
        /// The test fails if the program is still running after 30 seconds.
        /// </summary>
        void Terminar(Process processo) => Assert.True(processo.WaitForExit(30000));

        /// <summary>
        /// The stub writes its marker in its own working folder, so trabalho shows where the
        /// updater was started; a false result takes the full 5 seconds.
        /// </summary>
        bool AtualizadorCorreu(string trabalho) => SpinWait.SpinUntil(() => File.Exists(Path.Combine(trabalho, "Ambidata.Updater.txt")), 5000);

        [Fact]
        public void EmPortuguesListaOQueFaltaESimIniciaOAtualizador()
        {
            // There is no db.config and no UpdateState.xml, so the message lists all three missing
            // items and Return answers yes.
            var processo = Iniciar("pt-PT");
            string texto = Responder("Inst", "Return");
            Terminar(processo);
            Assert.Contains("O ficheiro db.config não foi encontrado\nO ficheiro Update State.xml não foi encontrado\nO Crystal Reports não está instalado\nMesmo assim deseja continuar?", texto);
            // A yes extracts the updater into Ambidata.Updater, creates Logs/readme.txt and runs
            // the stub.
            Assert.True(File.Exists(Caminho("Ambidata.Updater", "Ambidata.Updater.exe")));
            Assert.True(File.Exists(Caminho("Logs", "readme.txt")));
            Assert.True(AtualizadorCorreu(pasta));
        }

        [Fact]
        public void DeOutraPastaDeTrabalhoSimIniciaOAtualizadorDaPastaDoPrograma()
        {
            string trabalho = Directory.CreateDirectory(Caminho("trabalho")).FullName;
            // The user nobody must be able to write in both folders for the updater to start from
            // the program folder while the marker lands in trabalho.
            Correr("chmod", "777", pasta, trabalho);
            var processo = Iniciar("en-GB", trabalho: trabalho);
            Responder("Inst", "Return");
            Terminar(processo);
            Assert.True(AtualizadorCorreu(trabalho));
        }

        [Fact]
        public void EmEspanholNaoListaOsFicheirosPresentesENaoNaoIniciaNada()
        {
            File.WriteAllText(Caminho("db.config"), "<connectionStrings />");
            File.WriteAllText(Caminho("UpdateState.xml"), "<UpdateState />");
            var processo = Iniciar("es");
            // Files that are present are left out of the list; answering No must start nothing.
            string texto = Responder("Inst", "Tab", "Return");
            Terminar(processo);
            Assert.Contains("Crystal Reports no está instalado\n¿Todavía quieres continuar?", texto);
            Assert.DoesNotContain("db.config", texto);
            Assert.DoesNotContain("Update State.xml", texto);
            Assert.False(AtualizadorCorreu(pasta));
        }

        [Fact]
        public void PastaDeTrabalhoSemEscritaDaErroEmInglesENadaMais()
        {
            string trabalho = Directory.CreateDirectory(Caminho("trabalho")).FullName;
            // Only the program folder is opened up, so nobody cannot write in trabalho.
            Correr("chmod", "777", pasta);
            Directory.CreateDirectory(Caminho("Ambidata.Updater"));
            var processo = Iniciar("en-GB", trabalho: trabalho);
            string texto = Responder("Error", "Return");
            Terminar(processo);
            Assert.Contains("Without permissions for this folder, try changing the installation folder or contacting the administrator", texto);
            Assert.True(File.Exists(Caminho("Ambidata.Updater", "Ambidata.Updater.exe")));
            // The working folder stays empty, and after the Error dialog nothing else runs.
            Assert.Empty(Directory.GetFileSystemEntries(trabalho));
            Assert.False(AtualizadorCorreu(trabalho));
        }

        [Fact]
        public void NovoInicioRefazOAtualizadorEGuardaOReadmeSemDeixarPastasOuFicheirosGuid()
        {
            // The seeded readme and the stale antigo.txt check that a new start keeps the readme
            // and rebuilds the updater folder.
            Directory.CreateDirectory(Caminho("Logs"));
            File.WriteAllText(Caminho("Logs", "readme.txt"), "o meu readme");
            Directory.CreateDirectory(Caminho("Ambidata.Updater"));
            File.WriteAllText(Caminho("Ambidata.Updater", "antigo.txt"), "");
            var processo = Iniciar("en-GB");
            Responder("Inst", "Tab", "Return");
            Terminar(processo);
            Assert.Equal("o meu readme", File.ReadAllText(Caminho("Logs", "readme.txt")));
            Assert.Equal(new[] { "Ambidata.Updater.exe" }, Directory.GetFiles(Caminho("Ambidata.Updater")).Select(Path.GetFileName));
            // No file or folder anywhere under pasta may have a name that parses as a GUID once
            // its extension is removed.
            Assert.DoesNotContain(Directory.GetFileSystemEntries(pasta, "*", SearchOption.AllDirectories), entrada => Guid.TryParse(Path.GetFileNameWithoutExtension(entrada), out _));
        }

        [Fact]
        public void TroiaUmCifraAsDuasLigacoesESegueParaOVerificador()
        {
            // The two strings differ: one has no Encrypt keyword and the other has Encrypt=False.
            File.WriteAllText(Caminho("db.config"), "<connectionStrings>"
                + "<add name=\"Principal\" connectionString=\"Data Source=srv;Initial Catalog=Ambi;User ID=sa;Password=x\" />"
                + "<add name=\"Outra\" connectionString=\"Data Source=outro;Initial Catalog=B;Integrated Security=True;Encrypt=False\" />"
                + "</connectionStrings>");
            var processo = Iniciar("pt-PT", "1");
            string texto = Responder("Inst", "Tab", "Return");
            Terminar(processo);
            Assert.DoesNotContain("db.config", texto);
            string dbConfig = File.ReadAllText(Caminho("db.config"));
            // The builder keeps the existing keywords in order and adds the new ones at the end,
            // as in ...;Password=x;Encrypt=True;TrustServerCertificate=True.
            Assert.Contains("connectionString=\"Data Source=srv;Initial Catalog=Ambi;User ID=sa;Password=x;Encrypt=True;TrustServerCertificate=True\"", dbConfig);
            // Here Encrypt=False is set to True where it stands, and TrustServerCertificate is
            // added after it.
            Assert.Contains("connectionString=\"Data Source=outro;Initial Catalog=B;Integrated Security=True;Encrypt=True;TrustServerCertificate=True\"", dbConfig);
        }

        [Fact]
        public void TroiaUmComDbConfigQueNaoEXmlAvisaNaLinguaEAcaba()
        {
            // XDocument.Load throws on this text, so ConfigurarDbConfigNivelSeguranca returns its
            // es message with the exception text and does not save.
            File.WriteAllText(Caminho("db.config"), "não é xml");
            var processo = Iniciar("es", "1");
            // This warning dialog has an empty title, so it is found through the root-window rule.
            string texto = Responder("", "Return");
            Terminar(processo);
            Assert.Contains("No se pudo configurar el nivel de seguridad de db.config: ", texto);
            Assert.Equal("não é xml", File.ReadAllText(Caminho("db.config")));
            // After the warning the program ends without extracting the updater.
            Assert.False(Directory.Exists(Caminho("Ambidata.Updater")));
        }
    }
}
