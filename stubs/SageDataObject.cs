// Stand-in for Sage 50's Sage Data Objects (SDO) COM library and its SDOHelper assemblies, which
// exist only on Windows with Sage installed. This file holds the logic that the three versions
// share; SageDataObject150.cs, SageDataObject160.cs and SageDataObject170.cs name the types each
// version's forms use. A Sage company is a folder of CSV files with a header row (SalesRecord.csv,
// StockRecord.csv, NominalRecord.csv, ControlData.csv); accepted postings are appended to
// InvoicePost.txt and TransactionPost.txt in that folder, and the next invoice number is kept in
// InvoiceNumber.txt there.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SDOStub
{
    internal static class Version
    {
        /// <summary>
        /// A new object of the named type from the owner's version namespace, or the shared one
        /// when the version has no type of that name.
        /// </summary>
        internal static object Create(object owner, string szName)
        {
            Type type = owner.GetType().Assembly.GetType(owner.GetType().Namespace + "." + szName) ?? Type.GetType("SDOStub." + szName, true);
            return Activator.CreateInstance(type);
        }
    }

    public class SDOError
    {
        public string Text { get; internal set; } = "";
    }

    public class Workspaces
    {
        internal SDOEngine m_Engine;

        public object Add(string szName)
        {
            return Version.Create(m_Engine, "WorkSpace");
        }
    }

    public class SDOEngine
    {
        private Workspaces m_Workspaces;
        private SDOError m_LastError;

        public Workspaces Workspaces
        {
            get
            {
                if (m_Workspaces == null)
                {
                    m_Workspaces = (Workspaces)Version.Create(this, "Workspaces");
                    m_Workspaces.m_Engine = this;
                }
                return m_Workspaces;
            }
        }

        public SDOError LastError
        {
            get { return m_LastError ?? (m_LastError = (SDOError)Version.Create(this, "SDOError")); }
        }

        /// <summary>
        /// The company's path when its folder exists, else "" with LastError saying why.
        /// </summary>
        public string SelectCompany(string szPath)
        {
            if (Directory.Exists(szPath))
                return szPath;
            LastError.Text = "No Sage company data found at '" + szPath + "'";
            return "";
        }
    }

    public class WorkSpace
    {
        private string m_szCompany;

        public bool Connect(string szPath, string szUser, string szPassword, string szWorkspaceID)
        {
            if (!Directory.Exists(szPath))
                throw new IOException("Unable to open the Sage company data at '" + szPath + "'");
            m_szCompany = szPath;
            return true;
        }

        public void Disconnect()
        {
            m_szCompany = null;
        }

        public object CreateObject(string szName)
        {
            CompanyObject created = (CompanyObject)Version.Create(this, szName);
            created.m_szCompany = m_szCompany;
            return created;
        }
    }

    /// <summary>
    /// An object of one company, reading its CSV tables.
    /// </summary>
    public class CompanyObject
    {
        internal string m_szCompany;

        internal List<Dictionary<string, string>> Table(string szName)
        {
            string[] lines = File.ReadAllLines(Path.Combine(m_szCompany, szName + ".csv")).Where(line => line.Length > 0).ToArray();
            string[] columns = lines[0].Split(',');
            return lines.Skip(1).Select(line => line.Split(',')).Select(values => columns.Select((column, i) => new { column, value = i < values.Length ? values[i] : "" })
                .ToDictionary(pair => pair.column, pair => pair.value)).ToList();
        }

        /// <summary>
        /// Whether the record holds the field and the table has a row with that value in its column.
        /// </summary>
        internal bool Known(Record record, string szField, string szTable, string szColumn)
        {
            object value;
            return record.m_Fields.TryGetValue(szField, out value) && Table(szTable).Any(row => row[szColumn] == Convert.ToString(value));
        }
    }

    /// <summary>
    /// A record of typed fields. Reading a field the record does not hold throws, as Sage does.
    /// </summary>
    public class Record : CompanyObject
    {
        private static readonly Dictionary<string, Type> FieldTypes = new Dictionary<string, Type>
        {
            { "INVOICE_DATE", typeof(DateTime) }, { "DATE", typeof(DateTime) }, { "POSTED_DATE", typeof(DateTime) },
            { "DEF_TAX_CODE", typeof(short) }, { "GLOBAL_TAX_CODE", typeof(short) }, { "DEPT_NUMBER", typeof(short) }, { "TAX_CODE", typeof(short) },
            { "OVERRIDE_PRODUCT_TAX", typeof(sbyte) },
            { "TYPE", typeof(byte) }, { "INVOICE_TYPE_CODE", typeof(byte) }, { "PAYMENT_TYPE", typeof(byte) },
            { "QTY_ORDER", typeof(double) }, { "UNIT_PRICE", typeof(double) }, { "NET_AMOUNT", typeof(double) },
            { "FULL_NET_AMOUNT", typeof(double) }, { "TAX_AMOUNT", typeof(double) }, { "TAX_RATE", typeof(double) }
        };

        internal readonly Dictionary<string, object> m_Fields = new Dictionary<string, object>();
        private readonly string m_szKey;

        public Record()
        {
        }

        protected Record(string szKey)
        {
            m_szKey = szKey;
        }

        internal object GetField(string szField)
        {
            object value;
            if (!m_Fields.TryGetValue(szField, out value))
                throw new ArgumentException("Field '" + szField + "' not found in " + GetType().Name);
            return value;
        }

        /// <summary>
        /// Stores the value as the field's type; a dd/mm/yyyy string becomes a date.
        /// </summary>
        internal void SetField(string szField, object value)
        {
            Type type;
            if (!FieldTypes.TryGetValue(szField, out type))
                type = szField.StartsWith("T") && szField.EndsWith("_RATE") ? typeof(double) : typeof(string);
            if (type == typeof(DateTime) && value is string)
                value = DateTime.ParseExact((string)value, "dd/MM/yyyy", CultureInfo.InvariantCulture);
            m_Fields[szField] = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private void Load(Dictionary<string, string> row)
        {
            foreach (KeyValuePair<string, string> field in row)
                SetField(field.Key, field.Value);
        }

        /// <summary>
        /// Loads the row whose key field holds the value written to it before.
        /// </summary>
        public bool Find(bool bPartial)
        {
            string szValue = Convert.ToString(GetField(m_szKey));
            Dictionary<string, string> row = Table(GetType().Name).FirstOrDefault(r => r[m_szKey] == szValue);
            if (row == null)
                return false;
            Load(row);
            return true;
        }

        /// <summary>
        /// Loads the table's row by its number, counted from 1.
        /// </summary>
        public bool Read(int nRecord)
        {
            List<Dictionary<string, string>> rows = Table(GetType().Name);
            if (nRecord < 1 || nRecord > rows.Count)
                return false;
            Load(rows[nRecord - 1]);
            return true;
        }

        internal void AppendTo(StringBuilder text)
        {
            foreach (KeyValuePair<string, object> field in m_Fields)
                text.AppendLine(field.Key + "=" + (field.Value is DateTime ? ((DateTime)field.Value).ToString("dd/MM/yyyy") : Convert.ToString(field.Value, CultureInfo.InvariantCulture)));
        }
    }

    public class SalesRecord : Record
    {
        public SalesRecord() : base("ACCOUNT_REF")
        {
        }
    }

    public class StockRecord : Record
    {
        public StockRecord() : base("STOCK_CODE")
        {
        }
    }

    public class ControlData : Record
    {
    }

    /// <summary>
    /// The company's setup; the forms only read it, and the company folder holds none of it.
    /// </summary>
    public class SetupData : Record
    {
        public new bool Read(int nRecord)
        {
            return true;
        }
    }

    public class Items
    {
        internal readonly List<Record> m_Records = new List<Record>();
        private readonly CompanyObject m_Owner;
        private readonly string m_szItemType;

        internal Items(CompanyObject owner, string szItemType)
        {
            m_Owner = owner;
            m_szItemType = szItemType;
        }

        internal object Add()
        {
            Record item = (Record)Version.Create(m_Owner, m_szItemType);
            m_Records.Add(item);
            return item;
        }
    }

    /// <summary>
    /// A posting: a header and its items, appended field by field to a file of the company.
    /// </summary>
    public class Post : CompanyObject
    {
        public Record Header = new Record();
        public Items Items;

        protected Post(string szItemType)
        {
            Items = new Items(this, szItemType);
        }

        protected bool Save(string szFile, string szTitle)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("[" + szTitle + "]");
            Header.AppendTo(text);
            foreach (Record item in Items.m_Records)
            {
                text.AppendLine("[" + item.GetType().Name + "]");
                item.AppendTo(text);
            }
            File.AppendAllText(Path.Combine(m_szCompany, szFile), text.AppendLine().ToString());
            return true;
        }
    }

    public class InvoicePost<TInvoiceType> : Post
    {
        public TInvoiceType Type;

        public InvoicePost() : base("InvoiceItem")
        {
        }

        /// <summary>
        /// Takes the next invoice number from the company's counter and advances it.
        /// </summary>
        public int GetNextNumber()
        {
            string szFile = Path.Combine(m_szCompany, "InvoiceNumber.txt");
            int nNumber = File.Exists(szFile) ? int.Parse(File.ReadAllText(szFile).Trim()) : 1;
            File.WriteAllText(szFile, (nNumber + 1).ToString());
            return nNumber;
        }

        /// <summary>
        /// Fails when the invoice has no items or its account is not a customer of the company.
        /// </summary>
        public bool Update()
        {
            if (Items.m_Records.Count == 0 || !Known(Header, "ACCOUNT_REF", "SalesRecord", "ACCOUNT_REF"))
                return false;
            return Save("InvoicePost.txt", "InvoicePost " + Type);
        }
    }

    public class TransactionPost : Post
    {
        public TransactionPost() : base("SplitData")
        {
        }

        /// <summary>
        /// Fails when a split's nominal code is not in the company's nominal ledger.
        /// </summary>
        public bool Update()
        {
            if (!Items.m_Records.All(split => Known(split, "NOMINAL_CODE", "NominalRecord", "ACCOUNT_REF")))
                return false;
            return Save("TransactionPost.txt", "TransactionPost");
        }
    }

    public class SDOHelper
    {
        public static object Read(object oRecord, string szField)
        {
            return ((Record)oRecord).GetField(szField);
        }

        public static void Write(object oRecord, string szField, object value)
        {
            ((Record)oRecord).SetField(szField, value);
        }

        public static object Add(object oItems)
        {
            return ((Items)oItems).Add();
        }
    }
}
