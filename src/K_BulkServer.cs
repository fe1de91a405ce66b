/*
 * Holds the connection details of one SQL Server entry and splits the combined ServerInstanceName
 * text into host, instance and port. Register passes those parts, with the authentication flag
 * turned into 1 or 0, to ToolBox.BulkInsertServer. TestConnection opens and closes an SMO
 * ServerConnection with the same details and reports failure as text instead of throwing.
 * ServerInstanceName must be set before any derived property is read, because each one calls
 * Contains on it.
 */
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Linq;
using System.Data.Odbc;
using System.Data.SqlClient;

namespace QuaviTro
{
    public class K_BulkServer
    {
        public string ServerName { get; set; }
        public string ServerInstanceName { get; set; }
        public string Group { get; set; }
        public bool IsWindowsAuthentication { get; set; }
        public string SqlLogin { get; set; }
        public string SqlPassword { get; set; }

        public bool IsValidated { get; set; } = false;
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Returns the text before the first backslash, else before the first comma, else the whole
        /// text. "srv\inst,1500" and "srv,1500" both give "srv".
        /// </summary>
        public string ShortServerName
        {
            get
            {
                if (!ServerInstanceName.Contains("\\") && !ServerInstanceName.Contains(","))
                {
                    return ServerInstanceName;
                }             
                else if (ServerInstanceName.Contains("\\"))
                {
                    return ServerInstanceName.Substring(0, ServerInstanceName.IndexOf("\\"));
                }
                else if (ServerInstanceName.Contains(","))
                {
                    return ServerInstanceName.Substring(0, ServerInstanceName.IndexOf(","));
                }
                return ServerInstanceName;
            }
        }

        /// <summary>
        /// Returns the text between the backslash and any comma, or "Default" when there is no
        /// backslash. "srv\inst,1500" gives "inst" and "srv,1500" gives "Default".
        /// </summary>
        public string InstanceName
        {
            get
            {
                if(ServerInstanceName.Contains("\\"))
                {
                    var instanceAndPort = ServerInstanceName.Substring(ServerInstanceName.IndexOf("\\") + 1);
                    if(instanceAndPort.Contains(","))
                    {
                        return instanceAndPort.Substring(0, instanceAndPort.IndexOf(","));
                    }
                    else
                        return instanceAndPort;
                }
                return "Default";
            }
        }

        /// <summary>
        /// Returns the number after the first comma, or 1433 when there is no comma.
        /// "srv\inst,1500" gives 1500.
        /// </summary>
        public int Port
        {
            get
            {
                if (ServerInstanceName.Contains(","))
                {
                    var port = 1433;
                    int.TryParse(ServerInstanceName.Substring(ServerInstanceName.IndexOf(",") + 1), out port);
                    return port;
                }
                else
                    return 1433;
            }
        }

        /// <summary>
        /// New entries use Windows authentication until the caller turns it off.
        /// </summary>
        public K_BulkServer()
        {
            IsWindowsAuthentication = true;
        }

        public void Register()
        {
            var isWindowsAuthentication = 0;
            if (IsWindowsAuthentication)
                isWindowsAuthentication = 1;
            // The authentication mode is passed as 1 for Windows and 0 for SQL login. Login and
            // password are passed as they are, whatever the mode.
            ToolBox.BulkInsertServer(Group, "#FF000000", ServerName, String.Empty, ShortServerName, InstanceName, String.Empty, Port, isWindowsAuthentication, SqlLogin, SqlPassword);
        }

        public bool TestConnection(out string message)
        {
            message = string.Empty;
            var sc1 = new ServerConnection();
            sc1.ServerInstance = ServerInstanceName;
            // Login and password are set only for SQL authentication. With LoginSecure, the
            // current Windows identity is used.
            if (IsWindowsAuthentication)
            {
                sc1.LoginSecure = true;
            }
            else
            {
                sc1.LoginSecure = false;
                sc1.Login = SqlLogin;
                sc1.Password = SqlPassword;
            }
            sc1.ApplicationName = "Kankuru";
            // The connection attempt gives up after 6 seconds, so an unreachable server fails
            // quickly.
            sc1.ConnectTimeout = 6;

            //Catch exeption if cannot connect to server            
            try
            {
                sc1.Connect();
            }
            catch (Exception ex)
            {
                message = ex.Message;
                // The message of each inner exception is appended on a new line, because the outer
                // exception may not carry the underlying cause.
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                    message += Environment.NewLine + ex.Message;
                }
                return false;
            }

            // This is reached only after a successful Connect. The connection is closed right
            // away, since it served only as a test.
            sc1.Disconnect();
            return true;
        }
    }
}
