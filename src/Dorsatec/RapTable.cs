/*
 * Describes one table: its type, its file and server settings, and its list of RapField columns,
 * with lookups that search those fields by name.
 */
using System;
using System.Collections.Generic;

namespace Dorsatec
{
    public class RapTable
    {
        /// <summary>
        /// Values for tableType: 0 and 1 are file import and export, 2 and 3 are from and to a
        /// server.
        /// </summary>
        public static int TABLE_TYPE_IMPORT_FILE = 0;
        public static int TABLE_TYPE_EXPORT_FILE = 1;
        public static int TABLE_TYPE_FROM_SERVER = 2;
        public static int TABLE_TYPE_TO_SERVER = 3;


        public String name;
        public int tableType;

        public Boolean hasHeader = false;
        public Boolean useIntegrationServer = false;
        public Boolean useAction = false;
        public Boolean offline = false;
        public string primaryKey = "";


        public string tableName;
        public string tableNameNoExt;


        public string actionValue;

        public string ext;
        public string delimiter;

        public string cdsId;

        public string customFileName = "";

        public bool rewrite = false;

        public bool caseInsensitive = false;

        public List<RapField> fields = new List<RapField>();

        /// <summary>
        /// Returns the first field whose displayName exactly equals the argument, or null if none
        /// does.
        /// </summary>
        public RapField findFieldByDisplayName(string displayName)
        {
            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].displayName.Equals(displayName))
                {
                    return fields[i];
                }
            }
            return null;
        }

        public RapField findFieldByLocalName(string localName)
        {

            // Local names are checked across the whole list first. Only if none matches is the
            // same text compared with display names, so a field named "Qty" locally wins over a
            // different field that displays "Qty".
            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].localName.Equals(localName))
                {
                    return fields[i];
                }
            }
            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].displayName.Equals(localName))
                {
                    return fields[i];
                }
            }

            return null;
        }

    }
}
