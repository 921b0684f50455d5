// Stand-in for the platform database: one JSON file with a table per entity type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Transactions;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;

namespace Fenlalio.CommonLibrary.Data
{
    /// <summary>
    /// The file named by the PlatformStoreFile setting. Reads return fresh copies, so a change is
    /// stored only when saved. Inside an ambient transaction the changes stay with it (its own
    /// reads see them) and reach the file when it commits; a rollback drops them. Outside one, a
    /// change reaches the file at once. A new file holds the system user.
    /// </summary>
    public static class Store
    {
        private const string SEQUENCES = "Sequences";
        private static readonly Dictionary<string, PendingChanges> pending = new Dictionary<string, PendingChanges>();
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public static EntityList<T> Query<T>(Func<T, bool> predicate) where T : BaseEntity
        {
            var result = new EntityList<T>();
            result.AddRange(Table(Open().Document, typeof(T).Name).Select(n => n.Deserialize<T>(options)).Where(predicate));
            return result;
        }

        /// <summary>
        /// Gives a new entity the next Id of its table, a new entity's parts their own Ids, and a
        /// new entity with an empty Code a generated one.
        /// </summary>
        public static void Save(IEnumerable<BaseEntity> entities)
        {
            Change(document =>
            {
                foreach (var entity in entities)
                {
                    var type = entity.GetType();
                    if (entity.Id == 0)
                    {
                        entity.Id = NextId(document, type.Name);
                        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                        {
                            var part = property.GetValue(entity) as BaseEntity;
                            if (part != null && part.Id == 0)
                            {
                                part.Id = NextId(document, property.PropertyType.Name);
                            }
                            if (property.Name == "Code" && property.PropertyType == typeof(string) && string.IsNullOrEmpty((string)property.GetValue(entity)))
                            {
                                property.SetValue(entity, type.Name.ToUpperInvariant() + entity.Id.ToString("D6"));
                            }
                        }
                    }
                    var table = Table(document, type.Name);
                    var node = JsonSerializer.SerializeToNode(entity, type, options);
                    var index = IndexOf(table, entity.Id);
                    if (index < 0)
                    {
                        table.Add(node);
                    }
                    else
                    {
                        table[index] = node;
                    }
                }
            });
        }

        public static void Delete(IEnumerable<BaseEntity> entities)
        {
            Change(document =>
            {
                foreach (var entity in entities)
                {
                    var table = Table(document, entity.GetType().Name);
                    var index = IndexOf(table, entity.Id);
                    if (index >= 0)
                    {
                        table.RemoveAt(index);
                    }
                }
            });
        }

        /// <summary>
        /// Replaces the part held under property by the records of the given tables, found by the
        /// part's Id.
        /// </summary>
        public static void SavePart(BaseEntity part, string property, params string[] tables)
        {
            Change(document =>
            {
                foreach (var record in tables.SelectMany(t => Table(document, t)).OfType<JsonObject>())
                {
                    if (record[property] is JsonObject held && (int?)held["Id"] == part.Id)
                    {
                        record[property] = JsonSerializer.SerializeToNode(part, part.GetType(), options);
                    }
                }
            });
        }

        private static void Change(Action<JsonObject> change)
        {
            var changes = Open();
            change(changes.Document);
            if (Transaction.Current == null)
            {
                Write(changes.Document);
            }
            else
            {
                changes.Changed = true;
            }
        }

        /// <summary>
        /// The file as it is, or inside a transaction the copy that holds its changes.
        /// </summary>
        private static PendingChanges Open()
        {
            var transaction = Transaction.Current;
            if (transaction == null)
            {
                return new PendingChanges { Document = Read() };
            }
            var key = transaction.TransactionInformation.LocalIdentifier;
            lock (pending)
            {
                PendingChanges changes;
                if (!pending.TryGetValue(key, out changes))
                {
                    changes = new PendingChanges { Key = key, Document = Read() };
                    pending[key] = changes;
                    transaction.EnlistVolatile(changes, EnlistmentOptions.None);
                }
                return changes;
            }
        }

        private static string FilePath
        {
            get { return System.Configuration.ConfigurationManager.AppSettings["PlatformStoreFile"]; }
        }

        private static JsonObject Read()
        {
            if (File.Exists(FilePath))
            {
                return JsonNode.Parse(File.ReadAllText(FilePath)).AsObject();
            }
            return new JsonObject
            {
                [SEQUENCES] = new JsonObject { ["User"] = 1 },
                ["User"] = new JsonArray(new JsonObject { ["Id"] = 1, ["Code"] = CommonSettings.SystemUserCode, ["DisplayName"] = CommonSettings.SystemUserCode })
            };
        }

        private static void Write(JsonObject document)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(FilePath));
            Directory.CreateDirectory(folder);
            File.WriteAllText(FilePath, document.ToJsonString(options));
        }

        private static JsonArray Table(JsonObject document, string name)
        {
            if (!(document[name] is JsonArray))
            {
                document[name] = new JsonArray();
            }
            return (JsonArray)document[name];
        }

        private static int IndexOf(JsonArray table, int id)
        {
            for (var i = 0; i < table.Count; i++)
            {
                if ((int?)table[i]["Id"] == id)
                {
                    return i;
                }
            }
            return -1;
        }

        private static int NextId(JsonObject document, string table)
        {
            if (!(document[SEQUENCES] is JsonObject))
            {
                document[SEQUENCES] = new JsonObject();
            }
            var sequences = (JsonObject)document[SEQUENCES];
            var id = ((int?)sequences[table] ?? 0) + 1;
            sequences[table] = id;
            return id;
        }

        private class PendingChanges : IEnlistmentNotification
        {
            public string Key;
            public JsonObject Document;
            public bool Changed;

            public void Prepare(PreparingEnlistment preparingEnlistment)
            {
                preparingEnlistment.Prepared();
            }

            public void Commit(Enlistment enlistment)
            {
                if (Changed)
                {
                    Write(Document);
                }
                End(enlistment);
            }

            public void Rollback(Enlistment enlistment)
            {
                End(enlistment);
            }

            public void InDoubt(Enlistment enlistment)
            {
                End(enlistment);
            }

            private void End(Enlistment enlistment)
            {
                lock (pending)
                {
                    pending.Remove(Key);
                }
                enlistment.Done();
            }
        }
    }
}
