// Stand-in for the engine's catalogue: the views of catalogueX rows. A row's template for the
// view type (a column such as viewStandard or viewPhone) has its [!key] marks filled from the
// request's parameters; where the row has a source query (sourceX, whose [!key] marks are bound
// as values), the part of the template between <!--row--> and <!--/row--> is drawn once for
// each of its rows with the row's [!field] (or [!column index]) marks filled; a source of
// [!parameters] runs the parameters themselves as the query (the form's field sources hand their
// SQL that way). Marks with no value stay for the caller. A finder draws the row's viewFinder
// where it has one.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace stubs
{
    public class catalogue : comvcLib.Icolloa_catalogue
    {
        readonly session owner;
        public catalogue(session owner) { this.owner = owner; }

        dbs Db { get { return owner.App.Dbs; } }
        public string viewType { get; set; } = "viewStandard";
        /// <summary>
        /// 0 until a page sets it: each catalogue's own pageRows, else 20.
        /// </summary>
        public int pageRows { get; set; }

        public int getSidByName(string name, ref object stype)
        {
            AdoRecordset rs = Db.Query("select sid, stype from catalogueX where name=@p0", name);
            if (rs.EOF) return 0;
            stype = rs.Rows[0][1];
            return (int)rs.Rows[0][0];
        }

        public int getSidByName(string name) { object stype = null; return getSidByName(name, ref stype); }
        public object getStypeBySid(int sid) { return Db.Scalar("select stype from catalogueX where sid=@p0", sid); }
        public int getChildFirst(int sid, int reserved) { return Convert.ToInt32(Db.Scalar("select ifnull(min(sid),0) from catalogueX where psid=@p0", sid)); }

        public string getView(int sid, string parameters) { return getView2(sid, parameters, viewType, pageRows); }

        public string getView2(int sid, string parameters, string viewType, int pageRows = 0)
        {
            AdoRecordset row = Row(sid);
            Dictionary<string, string> values = Parameters(parameters);
            AdoRecordset rows = null;
            string source = "" + row.Fields["sourceX"].Value;
            if (source == "[!parameters]") rows = Db.Query(dbs.Translate(parameters));
            else if (source.Length > 0) rows = Source(source, values, null, null);
            return Fill(Draw(Template(row, viewType), rows, Rows(row, pageRows), values), values);
        }

        /// <summary>
        /// Catalogue 0 is the one named by the modello parameter.
        /// </summary>
        public string getItem(int sid, string objects, string parameters)
        {
            Dictionary<string, string> values = Parameters(parameters);
            AdoRecordset row = Row(sid == 0 && values.ContainsKey("modello") ? getSidByName(values["modello"]) : sid);
            AdoRecordset rows = Source("" + row.Fields["sourceX"].Value, values, "sid=@item", objects);
            if (rows.EOF) throw new Exception("no record " + objects + " in catalogue " + sid);
            return Fill(Draw("<!--row-->" + row.Fields["itemX"].Value + "<!--/row-->", rows, 1, values), values);
        }

        public string getFinder(int sid, int sessionSid, string criteria, string parameters, int pageRows)
        {
            AdoRecordset row = Row(sid);
            Dictionary<string, string> values = Parameters(parameters);
            AdoRecordset rows = Source("" + row.Fields["sourceX"].Value, values, criteria == null ? null : dbs.Translate(criteria), null);
            string finder = "" + row.Fields["viewFinder"].Value;
            return Fill(Draw(finder.Length > 0 ? finder : Template(row, viewType), rows, Rows(row, pageRows), values), values);
        }

        AdoRecordset Row(int sid)
        {
            AdoRecordset row = Db.Query("select * from catalogueX where sid=@p0", sid);
            if (row.EOF) throw new Exception("invalid catalogue " + sid);
            return row;
        }

        static int Rows(AdoRecordset row, int pageRows)
        {
            int own = Convert.ToInt32(row.Fields["pageRows"].Value ?? 0);
            return pageRows > 0 ? pageRows : own > 0 ? own : 20;
        }

        static string Template(AdoRecordset row, string viewType)
        {
            string template = row.Names.Contains(viewType ?? "") ? "" + row.Fields[viewType].Value : "";
            return template.Length > 0 ? template : "" + row.Fields["viewStandard"].Value;
        }

        public static Dictionary<string, string> Parameters(string parameters)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            parameters = parameters ?? "";
            int post = parameters.IndexOf("&active.post=");
            if (post >= 0)
            {
                // The posted body comes last, whole, with its own & and = left in it.
                values["active.post"] = parameters.Substring(post + 13);
                parameters = parameters.Substring(0, post);
            }
            foreach (string pair in parameters.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) values[HttpUtility.UrlDecode(pair.Substring(0, eq))] = HttpUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return values;
        }

        /// <summary>
        /// The source's rows, its [!key] marks bound as values, filtered by where when given.
        /// </summary>
        AdoRecordset Source(string source, Dictionary<string, string> values, string where, string item)
        {
            List<object> bound = new List<object>();
            string sql = Regex.Replace(source, @"\[!([^\]]+)\]", m =>
            {
                string value;
                bound.Add(values.TryGetValue(m.Groups[1].Value, out value) ? value : "");
                return "@p" + (bound.Count - 1);
            });
            if (where != null)
            {
                sql = "select * from (" + sql + ") where " + where.Replace("@item", "@p" + bound.Count);
                bound.Add(item);
            }
            return Db.Query(sql, bound.ToArray());
        }

        static string Draw(string template, AdoRecordset rows, int pageRows, Dictionary<string, string> values)
        {
            int start = template.IndexOf("<!--row-->"), end = template.IndexOf("<!--/row-->");
            if (rows == null || start < 0 || end < start) return template;
            string part = template.Substring(start + 10, end - start - 10);
            int page = values.ContainsKey("page") ? Math.Max(Convert.ToInt32(values["page"]), 1) : 1;
            StringBuilder sb = new StringBuilder();
            for (int r = (page - 1) * pageRows; r < rows.Rows.Count && r < page * pageRows; r++)
            {
                string line = part;
                for (int i = 0; i < rows.Names.Count; i++)
                    line = line.Replace("[!" + rows.Names[i] + "]", HttpUtility.HtmlEncode("" + rows.Rows[r][i])).Replace("[!" + i + "]", HttpUtility.HtmlEncode("" + rows.Rows[r][i]));
                sb.Append(line);
            }
            return template.Substring(0, start) + sb + template.Substring(end + 11);
        }

        static string Fill(string template, Dictionary<string, string> values)
        {
            foreach (KeyValuePair<string, string> v in values) template = template.Replace("[!" + v.Key + "]", HttpUtility.HtmlEncode(v.Value));
            return template;
        }
    }
}
