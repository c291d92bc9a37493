/*
 * Prepares and starts a separate updater program after checking that this machine and folder meet
 * its requirements. It reads a language code from the app settings and uses it to pick Portuguese,
 * Spanish or English messages. Depending on a second setting, it first runs a configuration step
 * that can stop the program. It then unpacks the updater beside the executable and checks that a
 * Logs folder can be written. It gathers every failed requirement into one message and asks the
 * user whether to go on before starting the updater.
 */
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;
using Microsoft.VisualBasic.Devices;
using System.Diagnostics;
using Ambidata.Setup.Comum;

namespace DorlaTra
{
    /// <summary>
    /// Holds only the entry point, which runs its steps in a fixed order and returns early at the
    /// first blocking failure.
    /// </summary>
    static class Program
    {

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread before any MessageBox
        /// is shown.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string idioma= ConfigurationManager.AppSettings["Linguagem"];
            // The Linguagem setting must be present and at least two characters long, or Substring
            // throws before any window appears; for example, "pt-PT" becomes "pt".
            idioma = idioma.Substring(0, 2);
            string troia = System.Configuration.ConfigurationManager.AppSettings["Troia"];
            // Only the exact value "1" turns on this step; a missing or empty setting skips it.
            if (!string.IsNullOrEmpty(troia) && troia == "1")
            {
                // A non-empty result is treated as an error text: it is shown and Main returns, so
                // nothing is extracted and no checks run.
                var mensagemErro = UtilidadesDbConfig.ConfigurarDbConfigNivelSeguranca(idioma);
                if (!string.IsNullOrEmpty(mensagemErro))
                {
                    MessageBox.Show(mensagemErro);
                    return;
                }
            }
            // These texts stay empty until the language branch below fills them, and every later
            // message is built from them.
            string semPermissao = "", erro = "", framework = "", memoria = "", espaco = "", dbConfigFalta = "", updateFileFalta = "";
            string crystalFalta = "", mesmoAssim = "", crystalInco = "";
            // Any code other than "pt" or "es" falls through to the English texts.
            if (idioma == "pt")
            {
                semPermissao = "Sem permissões para esta pasta, tente mudar a pasta de instalação ou contactar com o administrador";
                erro = "Erro";
                framework = "Framework incompativel. Necessária: 4.8. Atual: ";
                memoria = "Memória insuficiente. Necessária: 8GB. Atual: ";
                espaco = "Espaço insuficiente. Necessário: 20GB. Atual: ";
                dbConfigFalta = "O ficheiro db.config não foi encontrado";
                updateFileFalta = "O ficheiro Update State.xml não foi encontrado";
                crystalFalta = "O Crystal Reports não está instalado";
                mesmoAssim = "Mesmo assim deseja continuar?";
                crystalInco = "Versão do Crystal Reports incompatível. Necessária: 32 bits. Atual : 64 bits";
            }
            else if(idioma == "es")
            {
                semPermissao = "Sin permisos para esta carpeta, intente cambiar la carpeta de instalación o contactar al administrador";
                erro = "Error";
                framework = "Framework incompatible. Requerido: 4.8. Actual: ";
                memoria = "Memoria insuficiente. Requerido: 8 GB. Actual: ";
                espaco = "Espacio insuficiente. Requerido: 20 GB. Actual: ";
                dbConfigFalta = "No se encontró el archivo db.config";
                updateFileFalta = "No se encontró el archivo Update State.xml";
                crystalFalta = "Crystal Reports no está instalado";
                mesmoAssim = "¿Todavía quieres continuar?";
                crystalInco = "Versión de Crystal Reports incompatible. Requerido: 32 bits. Actual : 64 bits";
            }
            else
            {
                semPermissao = "Without permissions for this folder, try changing the installation folder or contacting the administrator";
                erro = "Error";
                framework = "Incompatible framework. Required: 4.8. Current: ";
                memoria = "Insufficient memory. Required: 8GB. Current: ";
                espaco = "Insufficient space. Required: 20GB. Current: ";
                dbConfigFalta = "The db.config file was not found";
                updateFileFalta = "The Update State.xml file was not found";
                crystalFalta = "Crystal Reports is not installed";
                mesmoAssim = "Do you still want to continue?";
                crystalInco = "Incompatible Crystal Reports version. Required: 32 bits. Current : 64 bits";
            }
            string incompatibilidades = "";

            string baseDir= System.AppDomain.CurrentDomain.BaseDirectory;
            // An earlier copy of the extracted folder is removed first, so that extraction does
            // not meet files that already exist there.
            if (System.IO.Directory.Exists(Path.Combine(baseDir, "Ambidata.Updater")))
            {
                Directory.Delete(Path.Combine(baseDir, "Ambidata.Updater"),true);
            }
            string zipPath = Path.Combine(baseDir, "Ambidata.Updater.zip");
            // The archive must be in the executable's folder; if it is missing or cannot be read,
            // the exception is not caught here and the program ends.
            ZipFile.ExtractToDirectory(zipPath, baseDir);

            System.Console.WriteLine("Successfully extracted Ambidata.Updater.zip");

            // logsPos starts true and turns false only on an exception in the write test;
            // crystalPos stays false unless the 32-bit Crystal folder is found.
            bool logsPos = true, crystalPos = false;
            bool crystalJa;

            try
            {
                // This test uses the current working directory, which need not be the same as
                // baseDir above.
                DirectoryInfo dirInfo = new DirectoryInfo(Environment.CurrentDirectory);
                String newPath = System.IO.Path.Combine(dirInfo.FullName, "Logs");
                bool temporario = false;
                if (System.IO.Directory.Exists(newPath))
                {
                    // When Logs already exists, the test runs on a throwaway GUID-named folder
                    // instead, which is deleted again once written.
                    newPath = System.IO.Path.Combine(dirInfo.FullName, System.Guid.NewGuid().ToString());
                    temporario = true;
                }
                // If Logs did not exist, this creates it, and the readme written next is kept as
                // its lasting content.
                System.IO.Directory.CreateDirectory(newPath);

                string readmeFile = System.IO.Path.Combine(newPath, "readme.txt");
                StreamWriter file = new StreamWriter(readmeFile, false);
                file.WriteLine("Pasta com ficheiros de log / Carpeta con archivos de registro");
                file.Close();
                // The throwaway folder is gone by now, so the write is tried once more inside Logs
                // itself.
                if (temporario)
                {
                    temporario = false;
                    System.IO.Directory.Delete(newPath, true);
                    readmeFile = System.IO.Path.Combine(System.IO.Path.Combine(dirInfo.FullName, "Logs"), "readme.txt");
                    // An existing readme is left alone: a GUID-named text file is written and
                    // deleted instead, so the test does not overwrite it.
                    if (System.IO.File.Exists(readmeFile))
                    {
                        readmeFile = System.IO.Path.Combine(System.IO.Path.Combine(dirInfo.FullName, "Logs"), System.Guid.NewGuid().ToString() + ".txt");
                        temporario = true;
                    }
                    file = new StreamWriter(readmeFile, false);
                    file.WriteLine("Pasta com ficheiros de log / Carpeta con archivos de registro");
                    file.Close();
                    if (temporario)
                    {
                        System.IO.File.Delete(readmeFile);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure in creating, writing or deleting counts as missing permission; the
                // exception itself is discarded.
                logsPos = false;
            }
        
            if (!logsPos)
            {
                MessageBox.Show(semPermissao,erro, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {

                // Bytes are divided by 2^30 to get gigabytes; for example, 8589934592 bytes gives
                // 8.0.
                double ram = new ComputerInfo().TotalPhysicalMemory / 1073741824.0;
                // The name has the form ".NETFramework,Version=v4.8"; when the AppDomain does not
                // supply it, it is read from the entry assembly's attribute.
                String targetVersion = AppDomain.CurrentDomain.SetupInformation.TargetFrameworkName ?? Assembly.GetEntryAssembly().GetCustomAttribute<TargetFrameworkAttribute>().FrameworkName;
                var version = "";
                int versionindex = targetVersion.IndexOf("Version=");
                if (versionindex >= 0)
                {
                    var endIndex = targetVersion.IndexOf(',', versionindex);
                    if (endIndex == -1)
                    {
                        endIndex = targetVersion.Length;
                    }
                    // Skipping nine characters passes "Version=" and the "v"; for
                    // ".NETFramework,Version=v4.8", "Version=" starts at 14, so reading starts at
                    // 23 and yields "4.8".
                    version = targetVersion.Substring(versionindex + 9, endIndex - versionindex - 9);
                }

                double bytesDisp = 0;
                DriveInfo drive = new DriveInfo(baseDir);
                // If the drive is not ready, bytesDisp stays 0, so the space check below fails and
                // reports 0.
                if (drive != null && drive.IsReady)
                {
                    bytesDisp = drive.TotalFreeSpace / 1073741824.0;
                }
                String crystalP = "C:\\\\Program Files (x86)\\\\SAP BusinessObjects\\\\Crystal Reports for .NET Framework 4.0\\\\Common\\\\SAP BusinessObjects Enterprise XI 4.0\\\\win32_x86";
                // The 32-bit folder is checked first, so a machine with both folders counts as
                // compatible.
                if (System.IO.Directory.Exists( crystalP))
                {
                    crystalPos = true;
                    crystalJa = true;
                }
                else
                {
                    // Finding only the 64-bit folder counts as installed but incompatible.
                    crystalP = "C:\\\\Program Files (x86)\\\\SAP BusinessObjects\\\\Crystal Reports for .NET Framework 4.0\\\\Common\\\\SAP BusinessObjects Enterprise XI 4.0\\\\win64_x64";
                    if(System.IO.Directory.Exists(crystalP))
                    {
                        crystalPos = false;
                        crystalJa = true;
                    }
                    else
                    {
                        crystalJa = false;
                    }
                }


                // Both files are looked up in the current working directory, not in baseDir.
                bool dbConfig = System.IO.File.Exists(System.IO.Path.Combine(Environment.CurrentDirectory, "db.config"));
                bool updateFile = System.IO.File.Exists(System.IO.Path.Combine(Environment.CurrentDirectory, "UpdateState.xml"));



                // Each failed check adds one line that starts with a newline, so the final text
                // lists every problem, not only the first.
                if (version != "4.8")
                {
                    incompatibilidades += "\n" + framework + version;
                }
                // Memory is compared against 7 even though the message states 8GB.
                if (ram < 7)
                {
                    incompatibilidades += "\n" + memoria + ram.ToString();
                }
                if (bytesDisp < 20)
                {
                    incompatibilidades += "\n" + espaco + bytesDisp.ToString();
                }
                if (!dbConfig)
                {
                    incompatibilidades += "\n" + dbConfigFalta;
                }
                if (!updateFile)
                {
                    incompatibilidades += "\n" + updateFileFalta;
                }
                // Exactly one Crystal message can be added: missing, or present but only as
                // 64-bit.
                if (!crystalJa)
                {
                    incompatibilidades += "\n" + crystalFalta;
                }
                else
                {
                    if (!crystalPos)
                    {
                        incompatibilidades += "\n" + crystalInco;
                    }
                }
                // The updater is started from where it was extracted, beside the executable, and
                // keeps the working directory. UseShellExecute starts it as a separate process,
                // and this launcher does not wait for it.
                string updater = Path.Combine(baseDir, "Ambidata.Updater", "Ambidata.Updater.exe");
                var procStartInfo = new ProcessStartInfo
                {
                    FileName = updater,
                    UseShellExecute = true,
                    RedirectStandardOutput = false,
                    CreateNoWindow = false
                };
                Process proc = new Process { StartInfo = procStartInfo };
                if (incompatibilidades != "")
                {
                    incompatibilidades += "\n" + mesmoAssim;
                    // The question is added only when at least one problem was found; choosing No
                    // ends the program without starting the updater.
                    var result = MessageBox.Show(incompatibilidades, "Inst", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result == DialogResult.Yes)
                    {
                        proc.Start();
                    }
                }
                else
                {
                    // With no problems found, the updater starts without asking the user.
                    proc.Start();
                }
            }
        }
    }
}
