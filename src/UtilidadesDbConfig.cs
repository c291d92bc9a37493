using System;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Linq;

namespace Ambidata.Setup.Comum
{
    public static class UtilidadesDbConfig
    {
        // Sets Encrypt and TrustServerCertificate to True in every connection string of the
        // db.config in the working folder, keeping the other keywords. Returns "" when done, or
        // a message in idioma's language with the reason; db.config is then left as it was.
        public static string ConfigurarDbConfigNivelSeguranca(string idioma)
        {
            string dbConfig = Path.Combine(Environment.CurrentDirectory, "db.config");
            try
            {
                XDocument documento = XDocument.Load(dbConfig, LoadOptions.PreserveWhitespace);
                foreach (XElement ligacao in documento.Descendants("connectionStrings").Elements("add"))
                {
                    var construtor = new SqlConnectionStringBuilder((string)ligacao.Attribute("connectionString"));
                    construtor.Encrypt = true;
                    construtor.TrustServerCertificate = true;
                    ligacao.SetAttributeValue("connectionString", construtor.ConnectionString);
                }
                documento.Save(dbConfig);
                return "";
            }
            catch (Exception ex)
            {
                if (idioma == "pt")
                {
                    return "Não foi possível configurar o nível de segurança do db.config: " + ex.Message;
                }
                else if (idioma == "es")
                {
                    return "No se pudo configurar el nivel de seguridad de db.config: " + ex.Message;
                }
                return "Could not set the security level of db.config: " + ex.Message;
            }
        }
    }
}
