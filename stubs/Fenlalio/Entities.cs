// Stand-in for the platform core library (Fenlalio.CommonLibrary): entities, repositories, collections.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Transactions;
using Aspose.Cells;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Data;
using Fenlalio.CommonLibrary.ImportConfiguration.MetaModels;

namespace Fenlalio.CommonLibrary.Entities
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }

        public static TransactionOptions DefaultTransactionOptions { get; } = new TransactionOptions
        {
            IsolationLevel = IsolationLevel.ReadCommitted,
            Timeout = TransactionManager.DefaultTimeout
        };

        public void Persist()
        {
            Store.Save(new[] { this });
        }

        /// <summary>
        /// Sets the property each element's Path names (dotted for nested ones, creating a missing
        /// nested object) from the text of the cell at its ExcelColumn; blank cells are skipped. A
        /// Path no property has, or a value that does not convert, adds a message.
        /// </summary>
        public void FillFromExcelRow(Row row, List<FieldMapElement> fieldMap, CustomList<string> errorMessages)
        {
            foreach (var element in fieldMap)
            {
                var cell = row[CellsHelper.ColumnNameToIndex(element.ExcelColumn)];
                if (cell.Value == null)
                {
                    continue;
                }
                var text = cell.StringValue;
                object target = this;
                var property = target.GetType().GetProperty(element.Path.Split('.')[0]);
                foreach (var name in element.Path.Split('.').Skip(1))
                {
                    if (property == null)
                    {
                        break;
                    }
                    var nested = property.GetValue(target);
                    if (nested == null)
                    {
                        nested = Activator.CreateInstance(property.PropertyType);
                        property.SetValue(target, nested);
                    }
                    target = nested;
                    property = target.GetType().GetProperty(name);
                }
                object value;
                if (property == null || !TryConvert(text, property.PropertyType, out value))
                {
                    errorMessages.Add(string.Format("Invalid value [{0}] for [{1}] at row {2}; ", text, element.Path, row.Index + 1));
                    continue;
                }
                property.SetValue(target, value);
            }
        }

        private static bool TryConvert(string text, Type propertyType, out object value)
        {
            var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            value = null;
            if (type.IsEnum)
            {
                if (!Enum.GetNames(type).Contains(text))
                {
                    return false;
                }
                value = Enum.Parse(type, text);
                return true;
            }
            try
            {
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return false;
            }
        }
    }

    public class EntityList<T> : List<T>
    {
    }

    /// <summary>
    /// The repository of one entity type over the store.
    /// </summary>
    public class BaseRepository<T> where T : BaseEntity
    {
        public void Save(T entity)
        {
            Store.Save(new[] { entity });
        }

        public void Save(IEnumerable<T> entities)
        {
            Store.Save(entities);
        }

        protected EntityList<T> Where(Func<T, bool> predicate)
        {
            return Store.Query(predicate);
        }
    }
}

namespace Fenlalio.CommonLibrary.Entities.Common
{
    public enum BaseStateEnum
    {
        Active,
    }
}

namespace Fenlalio.CommonLibrary.Entities.Logging
{
    public enum BTResultEnum
    {
        Success,
        Error,
    }

    /// <summary>
    /// What a business transaction stores of itself when it ends.
    /// </summary>
    public class BusinessTransactionLog : BaseEntity
    {
        public string Name { get; set; }
        public string ResponsibleUser { get; set; }
        public string Description { get; set; }
        public BTResultEnum Result { get; set; }
        public DateTime Time { get; set; }
    }
}

namespace Fenlalio.CommonLibrary.Collections
{
    public class CustomList<T> : List<T>
    {
    }

    public class StringListDataRecord : List<string>
    {
    }
}
