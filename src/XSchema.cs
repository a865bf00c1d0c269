/*
 * Reads a SQL Server database's catalog and writes a T-SQL script that recreates its user tables,
 * keys, indexes, foreign keys, programmable objects and check constraints. GetSchema runs a series
 * of catalog queries, each filling one of four builders, so the script comes out as tables and
 * primary keys, then unique constraints, then indexes, and finally foreign keys, module
 * definitions and checks, with GO separators. It also stores the server collation, and on Azure
 * the schema id, in XBcp, and returns the sorted upper-case table names. TrySqls and TryViewReader
 * share a fallback chain of three queries for module definitions, the dependency-ordered ones
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data.SqlClient;
using System.Windows.Forms;


namespace ZBackup
{
    public class XSchema
    {
        /// <summary>
        /// When true, the branches of sqgettables that end in {1} also emit each column's COLLATE
        /// clause.
        /// </summary>
        public static bool expcol = false;
        /// <summary>
        /// WHERE fragment for alias a: user tables except diagram, federation and dtproperties
        /// tables. Used as {0} in sqgettables and sqgetidx.
        /// </summary>
        const string sqfilter = 
            "a.type='U' and not (a.name like 'sysdiagrams') and not (a.name like '%federation_%') and not (a.name like 'dtproperties')";

        /// <summary>
        /// All catalog queries in this class are built here and get a 600-second timeout.
        /// </summary>
        public static System.Data.SqlClient.SqlCommand NewCommand(string cmdText, SqlConnection con)
        {
            SqlCommand cmd = new System.Data.SqlClient.SqlCommand(cmdText, con);
            cmd.CommandTimeout = 600;
            return cmd;
        }

        /// <summary>
        /// Returns one row per table (idx 0, bracketed name) and one per column (idx = column_id, a
        /// ready column definition), ordered so each table row comes right before its columns. {1}
        /// is either a single quote that closes the literal, or text that appends the column's
        /// collation and then closes it, e.g. "[Name] varchar(50) COLLATE &lt;collation&gt; NOT
        /// NULL". Identity, NOT NULL and DEFAULT clauses follow the type.
        /// </summary>
        const string sqgettables = @"select object_id id, 0 idx, '['+name+']' expr from sys.objects a where {0}
union  
select b.object_id id, b.column_id idx, 
--b.name colname, b.system_type_id, b.max_length, b.is_nullable, b.is_identity,
  '['+b.name+'] '+c.name+
  (case b.user_type_id 
     when 35 then '{1}
     when 167 then '('+(CASE b.max_length WHEN -1 THEN 'max' ELSE CONVERT(VARCHAR(6), b.max_length) END) COLLATE DATABASE_DEFAULT+'){1}
     when 165 then '('+(CASE b.max_length WHEN -1 THEN 'max' ELSE CONVERT(VARCHAR(6), b.max_length) END) COLLATE DATABASE_DEFAULT+')'   
     when 231 then '('+(CASE b.max_length WHEN -1 THEN 'max' ELSE CONVERT(VARCHAR(6), b.max_length/2) END) COLLATE DATABASE_DEFAULT+')'   
     when 239 then '('+(CASE b.max_length WHEN -1 THEN 'max' ELSE CONVERT(VARCHAR(6), b.max_length/2) END) COLLATE DATABASE_DEFAULT+')'         
     when 175 then '('+CONVERT(VARCHAR(6), b.max_length) COLLATE DATABASE_DEFAULT+'){1}
     when 173 then '('+CONVERT(VARCHAR(6), b.max_length) COLLATE DATABASE_DEFAULT+')'
     when 106 then '('+CONVERT(VARCHAR(6), b.precision)+','+CONVERT(VARCHAR(6), b.scale) COLLATE DATABASE_DEFAULT+')'
     when 108 then '('+CONVERT(VARCHAR(6), b.precision)+','+CONVERT(VARCHAR(6), b.scale) COLLATE DATABASE_DEFAULT+')'
     else ''
   end
  )+ 
  (case b.is_identity when 0 then '' else ' IDENTITY(1,1)' end)+
  (case b.is_nullable when 0 then ' NOT NULL' else '' end)+
  (case b.default_object_id when 0 then '' else ' DEFAULT '+object_definition(b.default_object_id) end) expr
  from sys.tables a, sys.columns b, sys.types c where b.object_id=a.object_id and c.user_type_id=b.user_type_id and {0}
  order by id, idx";

        /// <summary>
        /// One row per key column of each index on the filtered tables, with included columns left
        /// out, ordered by table, index and key position, so each index's columns arrive together
        /// and in key order.
        /// </summary>
        const string sqgetidx = @"select i.name, a.name, is_primary_key, is_unique_constraint, i.is_unique, co.name, i.has_filter, i.filter_definition 
 from sys.indexes i 
 join sys.objects a on i.object_id = a.object_id 
 join sys.index_columns ic on ic.object_id = i.object_id and ic.index_id = i.index_id 
 join sys.columns co on co.object_id = i.object_id and co.column_id = ic.column_id
 where {0} 
     and ic.is_included_column = 0
 order by a.[name], i.[name], ic.is_included_column, ic.key_ordinal";

        /// <summary>
        /// One row per foreign-key column pair, matched by ordinal position with the referenced
        /// key's column; the referenced side comes from a left join and can be null.
        /// </summary>
        const string sqref = @"select c.CONSTRAINT_NAME name, DELETE_RULE, cc.TABLE_NAME tname, cc.COLUMN_NAME, cp.TABLE_NAME, cp.COLUMN_NAME
from INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS c
LEFT OUTER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE cc ON cc.CONSTRAINT_NAME=c.CONSTRAINT_NAME
LEFT OUTER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE cp ON cp.CONSTRAINT_NAME=c.UNIQUE_CONSTRAINT_NAME AND cp.ORDINAL_POSITION=cc.ORDINAL_POSITION
ORDER BY tname, name, cc.ORDINAL_POSITION";

        public static List<string> GetSchema(System.Data.SqlClient.SqlConnection con, string filename)
        {
            List<string> namelist = new List<string>();
            String sqlcmd = "", lastname = "";

            StringBuilder namecols = new StringBuilder(); 
            StringBuilder refcols = new StringBuilder();

            // 0=Tables and primary keys, 1=Unique constraints, 2=Indexes, 3=Others
            int m = 0;
            // The builders are joined in index order at the end, so this order is the order of the
            // script.
            System.Text.StringBuilder[] bscript = 
            { new StringBuilder(), new StringBuilder(), new StringBuilder(), new StringBuilder() };

            // XBcp.SrcSchemaId is filled in only for Azure sources.
            if (Backup.IsAzure)
            {
                using (SqlCommand selid = NewCommand("SELECT SCHEMA_ID()",con))
                {
                    XBcp.SrcSchemaId = selid.ExecuteScalar().ToString();
                }
            }

            using (SqlCommand selcolla = NewCommand("SELECT SERVERPROPERTY('collation')", con))
            {
                // CheckDestination in XScript uses this collation when it creates the target
                // database.
                XBcp.SrcCollation = selcolla.ExecuteScalar().ToString();
            }

            using (SqlCommand selcmd = NewCommand(string.Format(
                sqgettables, sqfilter, (expcol ? @" COLLATE '+b.collation_name" : @"'")), con))
            {
                StringBuilder s = bscript[0];
                using (SqlDataReader dr = selcmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        String st = dr.GetString(2);
                        if (dr.GetInt32(1) == 0)
                        {
                            /** remove last "," before the line end **/
                            int len = s.Length;
                            if (len > 0)
                            {
                                // Each column line ends with ",\r\n" on Windows, so the character
                                // just before the newline is the comma; replacing it closes the
                                // previous CREATE TABLE, e.g. "[Id] int NOT NULL," becomes "[Id]
                                // int NOT NULL)". The extra AppendLine leaves a blank line between
                                // tables.
                                s[len - 1 - Environment.NewLine.Length] = ')';
                                s.AppendLine();
                            }

                            // The brackets are stripped and the name upper-cased, so names that
                            // differ only in case, or the same name in two schemas, count as
                            // duplicates and stop the export.
                            st = st.Substring(1, st.Length - 2).ToUpper();
                            if (namelist.IndexOf(st) >= 0)
                                throw new Exception(string.Format("table '{0}' found more than one time", st));
                            namelist.Add(st);
                            // CREATE TABLE uses the upper-cased name without any schema.
                            st = string.Format("CREATE TABLE [{0}] (", st);
                            s.AppendLine(st);
                        }
                        else
                        {
                            // Turns a -1 length left by the query into max for type names
                            // containing CHAR or NARY in upper case; both Replace calls are
                            // case-sensitive.
                            if (st.IndexOf("(-1)") >= 0 )
                            {
                                st = st.Replace("CHAR(-1)", "CHAR(max)");
                                st = st.Replace("NARY(-1)", "NARY(max)");
                            }

                            s.Append(st).Append(',').AppendLine();
                        }
                    }
                }
                // Closes the last table; with no tables the builder holds only a blank line.
                if (s.Length > 0)
                    s[s.Length - 1 - Environment.NewLine.Length] = ')';
                s.AppendLine();
            }

            using (SqlCommand selcmd = NewCommand(string.Format(sqgetidx, sqfilter), con))
            {
                // lastcol carries the WHERE clause of a filtered index until its statement is
                // written.
                string lastcol = "", lasttable = "";
                using (SqlDataReader dr = selcmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // An index name may be used again on the next table, so both names start a new one.
                        if (dr.GetString(0) != lastname || dr.GetString(1) != lasttable)
                        {
                            // The finished statement goes to bscript[m], the category of the index
                            // that just ended, because m is only changed below; e.g. "CREATE INDEX
                            // [IX] ON [T] ([A],[B]) WHERE ([A]>(0))".
                            if (sqlcmd != "") bscript[m].AppendLine(sqlcmd + namecols.Append(')').Append(lastcol));
                            lastcol = "";
                            lastname = dr.GetString(0);
                            lasttable = dr.GetString(1);
                            namecols.Clear();
                            
                            if (dr.GetBoolean(2))
                            {
                                // Primary keys go into the CREATE TABLE batch, so they run before
                                // unique constraints and indexes.
                                sqlcmd = @"ALTER TABLE [{0}] ADD CONSTRAINT [{1}] PRIMARY KEY ";
                                m = 0;
                            }
                            else if (dr.GetBoolean(3))
                            {
                                sqlcmd = @"ALTER TABLE [{0}] ADD CONSTRAINT [{1}] UNIQUE ";
                                m = 1;
                            }
                            else
                            {
                                sqlcmd = dr.GetBoolean(4) ? @"CREATE UNIQUE INDEX [{1}] ON [{0}] " : @"CREATE INDEX [{1}] ON [{0}] ";
                                // Filter text is kept only for indexes, not for key constraints.
                                if (dr.GetBoolean(6)) lastcol = " WHERE " + dr.GetString(7);
                                m = 2;
                            }
                            // {0} is the table name and {1} the index name.
                            sqlcmd = String.Format(sqlcmd, dr.GetString(1), dr.GetString(0));
                        }
                        // The first column opens the list with '(' and later ones add ','; the
                        // closing ')' is added when the statement is flushed.
                        namecols.Append(namecols.Length > 0 ? ',' : '(');
                        namecols.Append('[').Append(dr.GetString(5)).Append(']');
                    }
                }
                // Flushes the last index, for which the loop never sees a change of name.
                if (sqlcmd != "") bscript[m].AppendLine(sqlcmd + namecols.Append(')').Append(lastcol));
            }

            using (SqlCommand selcmd = NewCommand(sqref, con))
            {
                // Statements are grouped by constraint name; each holds {0} and {1} for the column
                // lists, filled in when the next constraint starts or after the loop.
                sqlcmd = "";
                using (SqlDataReader dr = selcmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // A key that references a unique index, not a key constraint, has no referenced
                        // table or columns here and cannot be scripted.
                        if (dr.IsDBNull(4)) continue;

                        if (dr.GetString(0) != lastname)
                        {
                            if (sqlcmd != "") bscript[3].AppendLine(String.Format(sqlcmd, namecols, refcols));
                            lastname = dr.GetString(0);
                            namecols.Clear();
                            refcols.Clear();

                            // Arguments 4 and 5 are the literal texts "{0}" and "{1}", so the
                            // placeholders survive this format for the second one; e.g. "ALTER
                            // TABLE [Orders] ADD CONSTRAINT [FK_O] FOREIGN KEY ({0}) REFERENCES
                            // [Customers]({1}) ON DELETE CASCADE" later gets "[CustId]" and
                            // "[Id]". Only a CASCADE delete rule is scripted.
                            sqlcmd = String.Format(
                                "ALTER TABLE [{0}] ADD CONSTRAINT [{1}] FOREIGN KEY ({4}) REFERENCES [{2}]({5}){3}",
                                dr.GetString(2), dr.GetString(0), dr.GetString(4),
                                dr.GetString(1).Equals("CASCADE", StringComparison.OrdinalIgnoreCase) ? " ON DELETE CASCADE" : "",
                                "{0}",
                                "{1}");
                        }
                        // namecols and refcols always grow together, so checking one decides the
                        // comma for both.
                        if (namecols.Length > 0)
                        {
                            namecols.Append(',');
                            refcols.Append(',');
                        }
                        namecols.Append('[').Append(dr.GetString(3)).Append(']');
                        refcols.Append('[').Append(dr.GetString(5)).Append(']');
                    }
                }
                if (sqlcmd != "") bscript[3].AppendLine(String.Format(sqlcmd, namecols, refcols));
            }

            // Module definitions follow the foreign keys, each in its own GO batch.
            bscript[3].Append(TrySqls(con));

            // Checks are scripted last, after the functions they may call.
            using (SqlCommand selcmd = NewCommand(sqchecks, con))
            {
                using (SqlDataReader dr = selcmd.ExecuteReader())
                {
                    while (dr.Read())
                        bscript[3].AppendLine(String.Format("ALTER TABLE [{0}] ADD CONSTRAINT {1} CHECK {2}",
                            dr.GetString(0), dr.GetString(1), dr.GetString(2)));
                }
                bscript[3].AppendLine("GO");
            }

            // Final order: tables and primary keys, GO, then unique constraints, indexes, and the
            // foreign keys, modules and checks, which end with their own GO.
            bscript[0].AppendLine("GO");
            for (int i = 1; i < 4; i++)
                bscript[0].Append(bscript[i]);


            // Overwrites filename, encoded as UTF-8.
            File.WriteAllText(filename, bscript[0].ToString(), Encoding.UTF8);

            // Names were upper-cased above, so the sort does not depend on their case.
            namelist.Sort();
            return namelist;
        }

        /// <summary>
        /// Last fallback: every filtered module definition, ordered only by object type, with no
        /// dependency order. {0} is vfilter, which supplies the WHERE that the following 'and'
        /// extends.
        /// </summary>
        const string sqfnviews = @"select definition  from sys.objects f, sys.sql_modules m {0}
and f.object_id=m.object_id order by type";

        /// <summary>
        /// Recursive query that gives each filtered object depth 1 and every object that references
        /// another one that depth plus 1, keeping the largest; sorting by it puts referenced
        /// objects first, e.g. a view over another view gets 2 and follows it. A dependency cycle
        /// makes the recursion fail, which sends TrySqls and TryViewReader on to the next query.
        /// </summary>
        const string sqfnviews0 = @"WITH objs AS (SELECT object_id id from sys.objects {0}),
deps AS (SELECT DISTINCT d.referencing_id id, d.referenced_id refid from sys.sql_expression_dependencies d, objs o where d.referencing_id=o.id),
ords AS (
SELECT id, 1 ordinal from objs union all
SELECT d.id, o.ordinal+1 ordinal from deps d, ords o where o.id=d.refid 
)
SELECT m.definition, b.ordinal from sys.sql_modules m, 
 (select id, max(ordinal) ordinal from ords group by id) b
   where id=m.object_id order by b.ordinal";

        /// <summary>
        /// Same depth ordering built from sys.sql_dependencies, tried when the first query fails.
        /// </summary>
        const string sqfnviews1 = @"WITH objs AS (SELECT object_id id from sys.objects {0}),
deps AS (SELECT DISTINCT d.object_id id, referenced_major_id refid from sys.sql_dependencies d, objs o where d.object_id=o.id),
ords AS (
SELECT id, 1 ordinal from objs union all
SELECT d.id, o.ordinal+1 ordinal from deps d, ords o where o.id=d.refid 
)
SELECT m.definition, b.ordinal from sys.sql_modules m, 
 (select id, max(ordinal) ordinal from ords group by id) b
   where id=m.object_id order by b.ordinal";

        /// <summary>
        /// Selects the module object types listed, minus diagram, federation, firewall and dt_
        /// helper objects.
        /// </summary>
        const string vfilter = @"where type in ('FN', 'V', 'TR', 'P', 'TF', 'IF', 'FS', 'FT') and not (name like 'fn_diagram%') and not (name like '%federation_%') and not (name like '%database_firewall%') and not (name like 'dt_%')";

        /// <summary>
        /// Tries the three queries in order and returns the output of the first one that runs to
        /// the end, with GO before each definition and after the last; a failed attempt's partial
        /// output is cleared, and if all three fail the last exception is thrown. Null definitions
        /// are skipped. The current schema prefix is rewritten to dbo., e.g. with schema "app",
        /// "app.Orders" becomes "dbo.Orders"; the replace is case-sensitive.
        /// </summary>
        static System.Text.StringBuilder TrySqls(SqlConnection con)
        {
            System.Exception err = null;
            string[] sqls = { sqfnviews0, sqfnviews1, sqfnviews };
            SqlCommand cmd = NewCommand("", con);
            cmd.CommandText = "SELECT SCHEMA_NAME()";
            string pat = cmd.ExecuteScalar().ToString()+".";
            StringBuilder b = new System.Text.StringBuilder();
            foreach (string sql in sqls)
            {
                try
                {
                    cmd.CommandText = String.Format(sql, vfilter);
                    using (SqlDataReader sdr = cmd.ExecuteReader())
                    {
                        while (sdr.Read())
                            if (!sdr.IsDBNull(0))
                            {
                                b.AppendLine("GO");
                                b.AppendLine(sdr.GetString(0).Replace(pat, "dbo."));
                            }
                    }
                    b.AppendLine("GO");
                    return b;
                }
                catch (Exception e)
                {
                    err = e;
                    b.Clear();
                }
            }
            throw err;
        }

        const string sqchecks = @"SELECT OBJECT_NAME(PARENT_OBJECT_ID), NAME, CHECK_CLAUSE FROM SYS.OBJECTS, INFORMATION_SCHEMA.CHECK_CONSTRAINTS
WHERE TYPE='C' AND CONSTRAINT_NAME=NAME";

        /// <summary>
        /// Same fallback as TrySqls, but it returns the open reader; only the last query's failure
        /// reaches the caller, who must dispose the reader. The first two queries add the depth as
        /// a second column, the last returns only the definition.
        /// </summary>
        public static System.Data.SqlClient.SqlDataReader TryViewReader(System.Data.SqlClient.SqlCommand cmd)
        {
            cmd.CommandText = String.Format(sqfnviews0, vfilter);
            try { 
                return cmd.ExecuteReader();
            }
            catch {}
            cmd.CommandText = String.Format(sqfnviews1, vfilter);
            try { 
                return cmd.ExecuteReader();
            }
            catch {}
            cmd.CommandText = String.Format(sqfnviews, vfilter);
            return cmd.ExecuteReader();
        }

        /// <summary>
        /// Upper-cased names of every user table without a primary key; unlike GetSchema, it does
        /// not apply sqfilter.
        /// </summary>
        public static List<String> GetNoPrimary(SqlConnection con)
        {
            List<String> nlst = new List<string>();

            const string noprimary = @"select t.name from sys.objects t left outer join sys.indexes i on (t.object_id=i.object_id and is_primary_key = 1) where 
t.type='U' and is_primary_key is NULL";
            using (SqlCommand cmd = NewCommand(noprimary, con))
            {
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                        nlst.Add(dr.GetString(0).ToUpper());
                }
            }

            return nlst;
        }

        public XSchema()
        {
        }
    }
}
