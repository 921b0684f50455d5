// Stand-in for the platform core library (Fenlalio.CommonLibrary): settings, business transactions,
// import configuration, password hashing and the reference-data reader.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Serialization;
using Fenlalio.CommonLibrary.Entities.Logging;

namespace Fenlalio.CommonLibrary.Common
{
    public static class CommonSettings
    {
        public static string ApplicationName
        {
            get { return ConfigurationManager.AppSettings["ApplicationName"]; }
        }

        public static string SystemUserCode
        {
            get { return ConfigurationManager.AppSettings["SystemUserCode"]; }
        }

        public static string SystemCompanyCode
        {
            get { return ConfigurationManager.AppSettings["SystemCompanyCode"]; }
        }
    }
}

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    public class ApplicationInfo
    {
        public string ClientApplicationName { get; set; }
        public DateTime ClientApplicationDateTime { get; set; }
    }

    public class SessionInfo
    {
        public string ResponsibleUser { get; set; }
        public string LoggedCompanyCode { get; set; }
        public string CultureCode { get; set; }
        public string LanguageCode { get; set; }
    }

    public class ProcessInfo
    {
    }

    /// <summary>
    /// When it ends, it stores a log entry of itself, unless the static PersistLog or its own
    /// persistLog is false.
    /// </summary>
    public class BusinessTransaction : IDisposable
    {
        public static bool PersistLog { get; set; } = true;

        private readonly string name;
        private readonly SessionInfo sessionInfo;
        private readonly bool persistLog;
        private string description;
        private BTResultEnum result = BTResultEnum.Success;

        public BusinessTransaction(string name, ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo, bool persistLog = true)
        {
            this.name = name;
            this.sessionInfo = sessionInfo;
            this.persistLog = persistLog;
        }

        public void SetEventDescription(string description)
        {
            this.description = description;
        }

        public void SetEventResult(BTResultEnum result)
        {
            this.result = result;
        }

        public void Dispose()
        {
            if (PersistLog && persistLog)
            {
                new BusinessTransactionLog
                {
                    Name = name,
                    ResponsibleUser = sessionInfo.ResponsibleUser,
                    Description = description,
                    Result = result,
                    Time = DateTime.UtcNow
                }.Persist();
            }
        }
    }
}

namespace Fenlalio.CommonLibrary.ImportConfiguration.MetaModels
{
    /// <summary>
    /// Maps sheet columns to entity properties; rows before BeginDataLine (zero-based) are headers.
    /// </summary>
    public class ImportConfiguration
    {
        public int BeginDataLine { get; set; }
        public List<FieldMapElement> FieldMap { get; set; }

        public static ImportConfiguration Deserialize(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                return (ImportConfiguration)new XmlSerializer(typeof(ImportConfiguration)).Deserialize(stream);
            }
        }
    }

    public class FieldMapElement
    {
        [XmlAttribute]
        public string Path { get; set; }
        [XmlAttribute]
        public string ExcelColumn { get; set; }
    }
}

namespace Fenlalio.CommonLibrary.Helpers
{
    public static class SignatureHelper
    {
        /// <summary>
        /// A random salt and the PBKDF2 hash of the password with it, as "salt:hash" in Base64.
        /// </summary>
        public static string PasswordHash(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32);
            return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
        }
    }
}

namespace Fenlalio.CommonLibrary.Caching
{
    /// <summary>
    /// Reads a section of ReferenceData.json, the reference data shipped beside the program.
    /// </summary>
    public static class ReferenceDataFile
    {
        public static List<T> Read<T>(string section)
        {
            var document = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ReferenceData.json")));
            return document[section].Deserialize<List<T>>();
        }
    }
}

namespace Fenlalio.ReferenceData.Entities.Core
{
    public class CategoryRefData
    {
        public string Code { get; set; }
        public string Norm { get; set; }
        public string Version { get; set; }
    }
}
