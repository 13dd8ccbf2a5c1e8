/*
 * Thin ADO.NET wrappers that open a SQL Server connection for each call, run a text or
 * stored-procedure command and close the connection. The stored-procedure helpers take params
 * object[], and each element is cast to SqlParameter. Most helpers dispose the connection in a
 * using block. ExecuteReader instead hands the open connection to the returned reader, so the
 * caller must dispose that reader. CreateSqlConnString removes provider entries from a connection
 * string, and ReadToEnd copies a stream into a byte array of exact size.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;

namespace MicrosoftDynamicsConnector
{
    public sealed class SqlHelper
    {
        /// <summary>
        /// The private constructor means the class is used only through its static members.
        /// </summary>
        private SqlHelper()
        {
        }

        /// <summary>
        /// Returns the first column of the first row, or null when no rows come back.
        /// </summary>
        public static object ExecuteScalarCommandText(string ConnectionString, string CommandText)
        {
            object val = null;
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                val = new SqlCommand(CommandText, conn) { CommandType = CommandType.Text }.ExecuteScalar();
                conn.Close();
            }
            return val;
        }

        /// <summary>
        /// Every element of ParameterValues must be a SqlParameter, or the cast throws
        /// InvalidCastException. No timeout is set, so the command default applies.
        /// </summary>
        public static object ExecuteScalar(string ConnectionString, string Procedure, params object[] ParameterValues)
        {
            object val = null;
            SqlCommand cmd = null;
            SqlParameter param = null;
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                cmd = new SqlCommand(Procedure, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                foreach (Object current in ParameterValues)
                {
                    param = (SqlParameter)current;
                    cmd.Parameters.Add(param);
                }
                val = cmd.ExecuteScalar();
                conn.Close();
            }
            return val;
        }

        /// <summary>
        /// The caller owns the returned reader, and disposing it closes the connection because of
        /// CommandBehavior.CloseConnection. Null ParameterValues means no parameters, and so does a
        /// call with no extra arguments, which passes an empty array.
        /// </summary>
        public static SqlDataReader ExecuteReader(string ConnectionString, string Procedure, params object[] ParameterValues)
        {
            SqlConnection conn = new SqlConnection(ConnectionString);
            SqlCommand cmd = null;
            SqlParameter param = null;
            cmd = new SqlCommand(Procedure, conn);
            cmd.CommandType = CommandType.StoredProcedure;
            if (ParameterValues != null)
            {
                foreach (Object current in ParameterValues)
                {
                    param = (SqlParameter)current;
                    cmd.Parameters.Add(param);
                }
            }
            // The connection is opened once the command is built. Until a reader owns it, a
            // failure closes it here.
            conn.Open();
            try
            {
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                conn.Close();
                throw;
            }
        }



        /// <summary>
        /// Fills the DataSet with every result set the procedure returns, one table each, using the
        /// given timeout in seconds.
        /// </summary>
        public static DataSet ExecuteDataset(string ConnectionString, string Procedure, int timeout, params object[] ParameterValues)
        {
            DataSet ds = new DataSet();
            SqlCommand cmd = null;
            SqlDataAdapter adaptor = null;
            SqlParameter param = null;
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                cmd = new SqlCommand(Procedure, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = timeout;
                foreach (Object current in ParameterValues)
                {
                    param = (SqlParameter)current;
                    cmd.Parameters.Add(param);
                }
                adaptor = new SqlDataAdapter(cmd);
                adaptor.Fill(ds);
                conn.Close();
            }
            return ds;
        }

        /// <summary>
        /// Uses a command timeout of 60 seconds.
        /// </summary>
        public static DataSet ExecuteDataset(string ConnectionString, string Procedure, params object[] ParameterValues)
        {
            return ExecuteDataset(ConnectionString, Procedure, 60, ParameterValues);
        }

        /// <summary>
        /// Paging overload: Fill skips intStartRecord rows and keeps at most intMaxRecords in a
        /// table named 'Table'. For example, start 20 and max 10 keep rows 21 to 30. No timeout is
        /// set here.
        /// </summary>
        public static DataSet ExecuteDataset(string ConnectionString, string Procedure, int intStartRecord, int intMaxRecords, params object[] ParameterValues)
        {
            DataSet ds = new DataSet();
            SqlCommand cmd = null;
            SqlDataAdapter adaptor = null;
            SqlParameter param = null;
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                cmd = new SqlCommand(Procedure, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                foreach (Object current in ParameterValues)
                {
                    param = (SqlParameter)current;
                    cmd.Parameters.Add(param);
                }
                adaptor = new SqlDataAdapter(cmd);
                adaptor.Fill(ds, intStartRecord, intMaxRecords, "Table");
                conn.Close();
            }
            return ds;
        }


        #region ExecuteNonQuery

        /// <summary>
        /// Runs a plain SQL text command with a 300-second timeout.
        /// </summary>
        public static void ExecuteNonQueryCommandText(string connectionString, string commandText)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();

                new SqlCommand(commandText, conn) { CommandType = CommandType.Text, CommandTimeout = 300 }.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Uses a 300-second timeout, unlike the 60-second default of ExecuteDataset.
        /// </summary>
        public static void ExecuteNonQuery(string connectionString, string procedure, params object[] parameterValues)
        {
            ExecuteNonQuery(connectionString, procedure, 300, parameterValues);
        }

        public static void ExecuteNonQuery(string connectionString, string procedure, int timeout, params object[] parameterValues)
        {
            SqlCommand cmd = null;
            SqlParameter param = null;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                cmd = new SqlCommand(procedure, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = timeout;
                foreach (Object current in parameterValues)
                {
                    param = (SqlParameter)current;
                    cmd.Parameters.Add(param);
                }
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        #endregion ExecuteNonQuery

        /// <summary>
        /// Writes one event row through a fixed stored procedure, using the 300-second default
        /// timeout.
        /// </summary>
        public static void LogEvent(string connectionString, string EventType, string UserId, string Description)
        {
            ExecuteNonQuery(connectionString, "spXPLANSSO_LogEvent",
                new SqlParameter("@eventtype", EventType),
                new SqlParameter("@userid", UserId),
                new SqlParameter("@description", Description));
        }

        /// <summary>
        /// Strip out any '; provider=(...); ' occurances that would break SQL
        /// </summary>
        /// <param name="connstring">The passed connection string</param>
        /// <returns>the sanitised string</returns>
        public static string CreateSqlConnString(string connstring)
        {
            // For example, 'Provider=SQLOLEDB;Data Source=db1;Initial Catalog=x' becomes 'Data
            // Source=db1;Initial Catalog=x'. The string is rebuilt only if 'provider' appears
            // anywhere in it, and then only the segments that start with it are removed. A
            // separator is added only after text has been written, so an empty leading segment
            // disappears, while a trailing ';' is kept.
            string strConnString = connstring;

            if (!string.IsNullOrEmpty(connstring))
            {
                if (connstring.ToLower().Contains("provider"))
                {
                    strConnString = "";
                    foreach (var item in connstring.Split(';'))
                    {
                        if (!item.Trim().ToLower().StartsWith("provider"))
                        {
                            if (!string.IsNullOrEmpty(strConnString))
                            {
                                strConnString += ";";
                            }

                            strConnString += item;
                        }
                    }
                }
            }
            return strConnString;
        }

        /// <summary>
        /// Read the bytes from the stream until it ends, to support TVP's in .Net
        /// prior to version 4
        /// </summary>
        /// <param name="stream">Stream object to be streamed</param>
        /// <returns>Byte array containing the stream</returns>
        public static byte[] ReadToEnd(System.IO.Stream stream)
        {
            // The position is saved and set to 0 so the whole stream is read, then put back in
            // finally, even if a read fails. A stream that cannot seek is read from its current
            // position.
            long originalPosition = 0;

            if (stream.CanSeek)
            {
                originalPosition = stream.Position;
                stream.Position = 0;
            }

            try
            {
                byte[] readBuffer = new byte[4096];

                int totalBytesRead = 0;
                int bytesRead;

                // Each read fills the buffer from totalBytesRead onward. When the buffer becomes
                // exactly full, one more byte is probed. If one exists, the buffer doubles (4096
                // to 8192) and the byte goes in the next slot. If not, the next Read asks for 0
                // bytes, returns 0 and ends the loop.
                while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
                {
                    totalBytesRead += bytesRead;

                    if (totalBytesRead == readBuffer.Length)
                    {
                        int nextByte = stream.ReadByte();
                        if (nextByte != -1)
                        {
                            byte[] temp = new byte[readBuffer.Length * 2];
                            Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
                            Buffer.SetByte(temp, totalBytesRead, (byte)nextByte);
                            readBuffer = temp;
                            totalBytesRead++;
                        }
                    }
                }

                // The result is trimmed to the bytes read. For example, 5000 bytes leave an
                // 8192-byte buffer that is copied into a 5000-byte array, while exactly 4096 bytes
                // return the buffer itself.
                byte[] buffer = readBuffer;
                if (readBuffer.Length != totalBytesRead)
                {
                    buffer = new byte[totalBytesRead];
                    Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
                }
                return buffer;
            }
            finally
            {
                if (stream.CanSeek)
                {
                    stream.Position = originalPosition;
                }
            }
        }
    }
}
