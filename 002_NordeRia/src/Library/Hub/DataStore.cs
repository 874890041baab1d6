using System;
using System.Data;
using System.Net.Http;
using System.Net.Http.Json;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Configuration;

namespace NordeRia.Library.Hub
{
    public class DataStore : IDisposable
    {
        DataReader _DataReader;

        /// <summary>
        /// Read from app settings on each use; it holds only the host, and PostAsync adds the https
        /// scheme and path.
        /// </summary>
        static string hostUrl => ConfigurationManager.AppSettings["Hub:Host"] ?? "hub.example";

        static HttpClient client;

        /// <summary>
        /// One client shared by every DataStore; the 20-minute timeout lets long statements finish,
        /// and turning off Expect: 100-continue sends the body without waiting for the server's
        /// go-ahead.
        /// </summary>
        static DataStore()
        {
            client = new HttpClient();
            client.Timeout = TimeSpan.FromMinutes(20);
            client.DefaultRequestHeaders.ExpectContinue = false;
        }

        private DataStore() { }

        public static DataStore Create()
        {
            return new DataStore();
        }

        public int Insert(string sql, params object[] arguments)
        {
            try
            {
                int Id = -1;
                // With no arguments the SQL is used as written, so its braces are not treated as
                // placeholders. A ";" is appended, ";;" collapses to ";", and a quoted 'NULL'
                // becomes a bare NULL: "VALUES ('{0}')" with "NULL" ends as "VALUES (NULL);".
                string cmd = string.Format("{0};", arguments.Length == 0 ? sql.Replace(";;", ";").Replace("'NULL'", "NULL") : string.Format(sql, arguments)).Replace(";;", ";").Replace("'NULL'", "NULL");
                try
                {
                    PostBody pb = new PostBody();
                    pb.Method = "insert";
                    pb.SQL = cmd;
                    pb.SqlParams = null;

                    // .Result blocks the calling thread; the ConfigureAwait(false) calls inside
                    // keep the continuations off the UI thread, so the wait does not deadlock.
                    Id = SendPost<int>(pb).Result;

                }
                catch (Exception)
                {
                    // Uses the same -1 as the outer catch, so callers cannot tell a failed post
                    // from a failed format.
                    return -1;
                }

                return Id;
            }
            catch (Exception ex)
            {
                App.Report(ex);
                return -1;
            }

        }

        public void Update(string sql, params object[] arguments)
        {
            // Unlike Insert, no ";" is appended.
            string cmd = arguments.Length == 0 ? sql.Replace(";;", ";").Replace("'NULL'", "NULL") : string.Format(sql, arguments).Replace(";;", ";").Replace("'NULL'", "NULL");

            try
            {
                PostBody pb = new PostBody();
                pb.Method = "update";
                pb.SQL = cmd;
                pb.SqlParams = null;

                _ = SendPost<int>(pb).Result;

            }
            catch (Exception ex)
            {
                App.Report(ex);

                return;
            }

            return;

        }

        /// <summary>
        /// A cancellation, which is how HttpClient reports its timeout, is thrown again with no
        /// message box or report. Other errors are shown and reported, then thrown again, so the
        /// caller's own catch also handles them.
        /// </summary>
        private async Task<tresult>  SendPost<tresult>(PostBody pb)
        {
            try
            {
                return await PostAsync<tresult>(client, pb, hostUrl).ConfigureAwait(false);
            }
            catch (System.Threading.Tasks.TaskCanceledException ex)
            {
                        throw;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                    App.Report(ex);
                    throw;
            }

        }

        /// <summary>
        /// Sends the body to the Hub and reads its answer, with no message box or report on error.
        /// A null host means the Hub:Host setting.
        /// </summary>
        public static async Task<tresult> PostAsync<tresult>(PostBody pb, string host = null)
        {
            return await PostAsync<tresult>(client, pb, host ?? hostUrl).ConfigureAwait(false);
        }

        /// <summary>
        /// The PostBody is first made into a JSON string, then PostAsJsonAsync&lt;string&gt;
        /// serializes that string again, so the request body is a JSON string literal. The answer
        /// is read as text whatever the status code. If it contains "Null body much",
        /// default(tresult) is returned (null for lists, 0 for int); otherwise it is HTML-decoded
        /// and then deserialized.
        /// </summary>
        private static async Task<tresult> PostAsync<tresult>(HttpClient client, PostBody pb, string hostUrl)
        {
            string resp = string.Empty;
            string json = string.Empty;

                tresult val = default;

                HttpClientHandler clientHandler = new HttpClientHandler();

                clientHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                json = JsonConvert.SerializeObject(pb);


                HttpResponseMessage response = await client.PostAsJsonAsync<string>($"https://{hostUrl}/api/Values/", json).ConfigureAwait(false);

                resp = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!resp.Contains("Null body much"))
                    val = JsonConvert.DeserializeObject<tresult>(HttpUtility.HtmlDecode(resp));


                return val;
        }

        /// <summary>
        /// A null or empty list gives an empty reader. Column names come only from the first row,
        /// and each column gets the default string type; a later row with a key the first row lacks
        /// makes the assignment throw, and Select catches it.
        /// </summary>
        private DataReader FillDataReader(List<Dictionary<string, string>> values)
        {
            DataReader reader = DataReader.CreateEmpty();

            if (values == null || values.Count == 0)
                return reader;

            DataTable dt = new DataTable();

            Dictionary<string, string> firstRow = values[0];

            foreach (string key in firstRow.Keys)
                dt.Columns.Add(key);

            foreach (Dictionary<string, string> valueRow in values)
            {
                DataRow dataRow = dt.NewRow();

                foreach (KeyValuePair<string, string> value in valueRow)
                    dataRow[value.Key] = value.Value;

                dt.Rows.Add(dataRow);
            }

            return new DataReader(dt.CreateDataReader());
        }

        /// <summary>
        /// Any failure, including one while building the reader, is reported and shown, and an
        /// empty reader is returned, so callers see the same result as a query with no rows.
        /// </summary>
        public DataReader Select(string sql, params object[] arguments)
        {

            string cmd = arguments.Length == 0 ? sql.Replace(";;", ";").Replace("'NULL'", "NULL") : string.Format(sql, arguments).Replace(";;", ";").Replace("'NULL'", "NULL");
            try
            {
                PostBody pb = new PostBody();
                pb.Method = "select";
                pb.SQL = cmd;
                pb.SqlParams = null;

                var rows = SendPost<List<Dictionary<string, string>>>(pb).Result;

                return FillDataReader(rows);
            }
            catch (Exception ex)
            {
                App.Report(ex);
                MessageBox.Show(ex.Message);
                return DataReader.CreateEmpty();
            }

        }

        public void Dispose()
        {
            // Disposes a held reader and clears the field, so a second Dispose does nothing.
            if (_DataReader != null)
            {
                _DataReader.Dispose();
                _DataReader = null;
            }
        }
    }
}
