/*
 * Works out which user holds the local console session and reports login, logout and reload events
 * by launching an external init.exe helper. Main either resends the stored state ("reload") or
 * runs detection. Detection matches terminal-services sessions against the console session id,
 * decides between domain and local accounts, and builds a "domain#group#user" string. When that
 * string differs from the one saved in the state file, it sends a logout for the old user and a
 * login for the new one, then saves the new string. State passes between runs only through that
 * file; within a run it lives in static fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace cli
{
    class Program
    {
        public class Users_Info
        {
            string _Domain;
            string _User;
            int _SessionID;
            public string Domain
            {
                get { return _Domain; }
                set { _Domain = value; }
            }

            public string User
            {
                get { return _User; }
                set { _User = value; }
            }
            public int SessionID
            {
                get { return _SessionID; }
                set { _SessionID = value; }
            }

            public override string ToString()
            {
                return string.Format("{0}\\{1}: {2}", Domain, User, SessionID);
            }
        }

        /// <summary>
        /// Thin wrapper over wtsapi32 that lists the sessions on a server, together with their user
        /// and domain names.
        /// </summary>
        public class Users_Logins
        {
            /// <summary>
            /// Members take the implicit values 0 to 9 in declaration order, and the State field
            /// read from native memory is interpreted through them, so the order must not change.
            /// </summary>
            public enum WTS_CONNECTSTATE_CLASS
            {
                WTSActive,
                WTSConnected,
                WTSConnectQuery,
                WTSShadow,
                WTSDisconnected,
                WTSIdle,
                WTSListen,
                WTSReset,
                WTSDown,
                WTSInit,
            }

            /// <summary>
            /// The member's position is the number passed to WTSQuerySessionInformation, so
            /// WTSUserName is 5 and WTSDomainName is 7; reordering would query different data.
            /// </summary>
            public enum WTS_INFO_CLASS
            {
                WTSInitialProgram,
                WTSApplicationName,
                WTSWorkingDirectory,
                WTSOEMId,
                WTSSessionId,
                WTSUserName,
                WTSWinStationName,
                WTSDomainName,
                WTSConnectState,
                WTSClientBuildNumber,
                WTSClientName,
                WTSClientDirectory,
                WTSClientProductId,
                WTSClientHardwareId,
                WTSClientAddress,
                WTSClientDisplay,
                WTSClientProtocolType
            }

            /// <summary>
            /// Field order and types must match the native session record, because Marshal.SizeOf
            /// of this struct is the stride used to step through the returned array.
            /// </summary>
            private struct WTS_SESSION_INFO
            {
                public Int32 SessionID;
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
                public String pWinStationName;
                public WTS_CONNECTSTATE_CLASS State;
            }

            /// <summary>
            /// Under the default DllImport character set the runtime binds the ANSI entry points,
            /// which is why strings are marshalled as LPStr here and read back with
            /// PtrToStringAnsi.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("wtsapi32.dll")]
            static extern IntPtr WTSOpenServer([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string pServerName);

            [System.Runtime.InteropServices.DllImport("wtsapi32.dll")]
            static extern void WTSCloseServer(IntPtr hServer);

            /// <summary>
            /// Returns nonzero on success and fills ppSessionInfo with a native array of pCount
            /// records, which the caller must release with WTSFreeMemory.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("wtsapi32.dll")]
            static extern Int32 WTSEnumerateSessions(
                IntPtr hServer,
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] Int32 Reserved,
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] Int32 Version,
                ref IntPtr ppSessionInfo,
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] ref Int32 pCount);

            [System.Runtime.InteropServices.DllImport("wtsapi32.dll")]
            static extern void WTSFreeMemory(IntPtr pMemory);
            
            /// <summary>
            /// Allocates ppBuffer natively on each call; the caller releases it with WTSFreeMemory.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("wtsapi32.dll")]
            static extern bool WTSQuerySessionInformation(System.IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out System.IntPtr ppBuffer, out uint pBytesReturned);

            static public IntPtr OpenServer(string Name)
            {
                return WTSOpenServer(Name);
            }

            static public void CloseServer(IntPtr ServerHandle)
            {
                WTSCloseServer(ServerHandle);
            }

            /// <summary>
            /// Iterator method: the server is opened on the first MoveNext, not at the call. The
            /// finally block runs when enumeration finishes or when the enumerator is disposed, so
            /// a foreach that breaks early still closes the handle.
            /// </summary>
            public static IEnumerable<Users_Info> GetUsers(string ServerName)
            {
                IntPtr server = OpenServer(ServerName);

                try
                {
                    IntPtr ppSessionInfo = IntPtr.Zero;
                    IntPtr buffer = IntPtr.Zero;
                    IntPtr domainbuffer = IntPtr.Zero;

                    Int32 Count = 0;
                    // Reserved is passed as 0 and Version as 1; Count receives the number of
                    // records in the array.
                    Int32 retval = WTSEnumerateSessions(server, 0, 1, ref ppSessionInfo, ref Count);
                    Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                    // The pointer is held as a long so it can advance by dataSize bytes per
                    // record. On 64-bit the struct is 4 + 4 padding + 8 + 4 + 4 padding = 24
                    // bytes, so record 1 starts at base + 24.
                    long lpitem = (Int64)ppSessionInfo;
                    uint bytes = 0;

                    // A zero result means the enumeration failed: nothing is yielded, and the
                    // handle is still closed in finally.
                    if (retval != 0)
                    {
                        for (int i = 0; i < Count; i++)
                        {
                            WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)lpitem, typeof(WTS_SESSION_INFO));
                            lpitem += dataSize;
                            // The return values and byte counts are ignored; buffer and
                            // domainbuffer are overwritten on every pass.
                            WTSQuerySessionInformation(server, si.SessionID, WTS_INFO_CLASS.WTSUserName, out buffer, out bytes);
                            WTSQuerySessionInformation(server, si.SessionID, WTS_INFO_CLASS.WTSDomainName, out domainbuffer, out bytes);
                            // PtrToStringAnsi copies the text into managed strings, so the yielded
                            // object stays valid after the native buffers are freed. Those frees
                            // run only when the consumer asks for the next item.
                            yield return new Users_Info()
                            {
                                Domain = Marshal.PtrToStringAnsi(domainbuffer),
                                User = Marshal.PtrToStringAnsi(buffer),
                                SessionID = si.SessionID
                            };
                            WTSFreeMemory(buffer);
                            WTSFreeMemory(domainbuffer);
                      }
                        // Releases the session array once every record has been read.
                        WTSFreeMemory(ppSessionInfo);
                    }
                }
                finally
                {
                    CloseServer(server);
                }

            }
        }

        /// <summary>
        /// The state file holds the last reported "domain#group#user" string. Debug logging is on
        /// whenever debug_file exists.
        /// </summary>
        public static string state_dir                     = @"c:\program files\psc\agent\tmp";
        public static string state_file                    = @"c:\program files\psc\agent\tmp\state";
        public static string debug_file                    = @"c:\program files\psc\agent\sbin\debug";
        public static bool debug                           = false;
        /// <summary>
        /// hash_old is the string read from the state file and hash_cur the one computed now; any
        /// difference between them triggers logout and login calls.
        /// </summary>
        public static string hash_cur                      = "";
        public static string hash_old                      = "";
        public static string username_cur                  = "";
        public static string username_old                  = "";
        /// <summary>
        /// Set to "ad" or "local" during detection; null until Plugin_active_users assigns it.
        /// </summary>
        public static string domain_type;
        public static string domain_cur;
        public static string domain_old;
        public static string group_cur;
        public static string group_old;
        public static string displayname;

        /// <summary>
        /// Opens the log for append on each call and writes one line: a timestamp in yyyy-MM-dd
        /// HH:mm:ss form, " -- ", then the text.
        /// </summary>
        public static void Log_Write (string log)
        {
            System.IO.StreamWriter L  = System.IO.File.AppendText(@"C:\Program Files\PSC\Agent\tmp\log");
            string ds = string.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now);
            L.WriteLine(ds + " -- " + log);
            L.Close();
        }

        /// <summary>
        /// The message is not quoted, so each space becomes '#' to keep it a single argument: "a b"
        /// gives --message=a#b. The helper is started without waiting, and 0 is returned regardless
        /// of its result.
        /// </summary>
        public static int Send_Msg_to_PSC (string proc, string msg)
        {
            string arg_line = "--core ad " + proc +
                       " --message=" + msg.Replace( " ", "#" );

            System.Diagnostics.Process Run;
            System.Diagnostics.ProcessStartInfo RS         = new System.Diagnostics.ProcessStartInfo();
               RS.WindowStyle          = System.Diagnostics.ProcessWindowStyle.Hidden;
                  RS.RedirectStandardOutput          = true;
                     RS.UseShellExecute     = false;
                        RS.FileName                    = @"C:\Program Files\PSC\Agent\sbin\init.exe";
                           RS.Arguments                   = arg_line;
                               Run                            = new System.Diagnostics.Process() { StartInfo = RS };
                                   Run.Start();
           
            return 0;
        }

        /// <summary>
        /// Builds "--core ad &lt;proc&gt; --user=... --group=... --domain=... --display=..." with
        /// each value passed through Quote_Arg. The helper is started without waiting, and 0 is
        /// always returned.
        /// </summary>
        public static int Send_Data_to_PSC(string proc, string username, string groupname,
                                           string domainname, string displayname)
        {
            // Spaces in the display name become '#' before quoting.
            displayname = displayname.Replace( " ", "#" );
            string arg_line            = "--core ad " + proc + " --user=" + Quote_Arg (username) + " --group=" + Quote_Arg (groupname) +
                                         " --domain=" + Quote_Arg (domainname) +  " --display=" + Quote_Arg (displayname);

            System.Diagnostics.Process Run;
            System.Diagnostics.ProcessStartInfo RS         = new System.Diagnostics.ProcessStartInfo();
               RS.WindowStyle          = System.Diagnostics.ProcessWindowStyle.Hidden;
                  RS.RedirectStandardOutput          = true;
                     RS.UseShellExecute     = false;
                        RS.FileName                    = @"C:\Program Files\PSC\Agent\sbin\init.exe";
                           RS.Arguments                   = arg_line;
                               Run                            = new System.Diagnostics.Process() { StartInfo = RS };
                                   Run.Start();
           
            return 0;
        }

        /// <summary>
        /// Quotes one argument for Windows command-line parsing, with null treated as "".
        /// Backslashes directly before a quote are doubled and the quote is escaped, so a"b becomes
        /// "a\"b". Trailing backslashes are doubled so they do not escape the closing quote, so
        /// c:\d\ becomes "c:\d\\".
        /// </summary>
        public static string Quote_Arg (string arg)
        {
            arg = System.Text.RegularExpressions.Regex.Replace (arg ?? "", @"(\\*)""", @"$1$1\""");
            return "\"" + System.Text.RegularExpressions.Regex.Replace (arg, @"(\\+)$", "$1$1") + "\"";
        }

        /// <summary>
        /// Runs `query session console` and scans its output for a line containing "console" (the
        /// match is case-sensitive). When that line splits into exactly four fields, the second is
        /// returned as the user name. For example, "&gt;console  u  1  Active" gives "u". A line
        /// with no user splits into three fields and is skipped, and "" is returned if nothing
        /// matches.
        /// </summary>
        public static string Get_Console_User_Name ()
        {
            System.Diagnostics.Process WindowsQuery;

            System.Diagnostics.ProcessStartInfo ProcessWindowsQuery         = new System.Diagnostics.ProcessStartInfo();
               ProcessWindowsQuery.WindowStyle          = System.Diagnostics.ProcessWindowStyle.Hidden;
                  ProcessWindowsQuery.RedirectStandardOutput          = true;
                     ProcessWindowsQuery.UseShellExecute     = false;
                        ProcessWindowsQuery.FileName                    = @"query";
                           ProcessWindowsQuery.Arguments                   = "session console";
                               WindowsQuery                            = new System.Diagnostics.Process() { StartInfo = ProcessWindowsQuery};
            WindowsQuery.Start();
           
            string [] delimiters = new string [] { " " };
            string [] q_array;
            string   user_str;

            while ((user_str = WindowsQuery.StandardOutput.ReadLine()) != null)
            {
              if (user_str.Contains ("console"))
              {
                q_array  = user_str.Split (delimiters, StringSplitOptions.RemoveEmptyEntries);

                if (q_array.Length == 4)
                {
                  if (q_array[1] != "")
                  {
                     return q_array[1];
                  }
                }
              }
            }
            return "";
        }
       
        /// <summary>
        /// Same scan as Get_Console_User_Name, but returns the third field, the session id as text
        /// ("1" in the example line). Plugin_active_users compares it with SessionID.ToString().
        /// </summary>
        public static string Get_Console_User_ID ()
        {
            System.Diagnostics.Process WindowsQuery;

            System.Diagnostics.ProcessStartInfo ProcessWindowsQuery         = new System.Diagnostics.ProcessStartInfo();
               ProcessWindowsQuery.WindowStyle          = System.Diagnostics.ProcessWindowStyle.Hidden;
                  ProcessWindowsQuery.RedirectStandardOutput          = true;
                     ProcessWindowsQuery.UseShellExecute     = false;
                        ProcessWindowsQuery.FileName                    = @"query";
                           ProcessWindowsQuery.Arguments                   = "session console";
                               WindowsQuery                            = new System.Diagnostics.Process() { StartInfo = ProcessWindowsQuery};
            WindowsQuery.Start();
           
            string [] delimiters = new string [] { " " };
            string [] q_array;
            string   user_str;

            while ((user_str = WindowsQuery.StandardOutput.ReadLine()) != null)
            {
              if (user_str.Contains ("console"))
              {
                q_array  = user_str.Split (delimiters, StringSplitOptions.RemoveEmptyEntries);

                if (q_array.Length == 4)
                {
                  if (q_array[1] != "")
                  {
                     return q_array[2];
                  }
                }
              }
            }
            return "";
        }
        /// <summary>
        /// Resends the stored state as a --reload event. The state "D#g#u" sends user u, group g,
        /// domain D and display name u. An empty file splits into one part, so nothing is sent.
        /// </summary>
        public static void Plugin_reload_users()
        {
            System.Console.Write ("Reload sessions");
            string [] hash;

            // The debug flag is set again on each run from the presence of the debug file.
            if (System.IO.File.Exists (debug_file))           debug = true;  else debug = false;
            if (System.IO.File.Exists (state_file))
            {
                hash_cur = System.IO.File.ReadAllText (state_file);
                hash     = hash_cur.Split ('#');

                if (hash.Length >= 3)
                {
                    Send_Data_to_PSC ("--reload", hash[2], hash[1], hash[0], hash[2]);
                    if (debug)
                    {
                       Log_Write ("Reload session -- Domain: " + hash[0] + ", Group: " + hash[1] + ", User: " + hash[2] );
                    }
                }
            }
        System.Console.WriteLine ( " done");
        }


        /// <summary>
        /// One detection pass: load the previous state, find the console user, classify the
        /// account, then report any change and save the new state.
        /// </summary>
        public static void Plugin_active_users()
        {
            IEnumerable<Users_Info> ValidSession;

            if (System.IO.File.Exists (debug_file))           debug = true;  else debug = false;
            // The directory must exist before the empty state file can be created below.
            if (System.IO.Directory.Exists (state_dir) == false)  System.IO.Directory.CreateDirectory (state_dir);
            if (System.IO.File.Exists (state_file))       hash_old = System.IO.File.ReadAllText (state_file);
            else
            {
                hash_old = "";
                // Creates an empty state file so later reads in this run find it.
                System.IO.File.CreateText (state_file).Close();
            }
            // Splitting "" yields one element, so the old fields keep their initial values:
            // username_old stays "", while group_old and domain_old stay null.
            string [] hash = hash_old.Split ('#');
            if (hash.Length >= 3)
            {
                domain_old   = hash[0];
                group_old    = hash[1];
                username_old = hash[2];
            }

            // Nothing is enumerated yet; the session query runs inside the foreach below.
            ValidSession = Users_Logins.GetUsers ("localhost");
            // Holds "" when no console line was found, and then no session matches.
            string conlogonid = Get_Console_User_ID ();
            foreach (Users_Info session in ValidSession)
            {
                if (conlogonid == session.SessionID.ToString())
                {
                    try
                    {
                      // Building a domain context for the session's domain, or reading the
                      // computer's domain, throws when no domain can be used. In that case the
                      // account is treated as local. The domain path leaves group_cur to be filled
                      // by the lookup further down.
                      System.DirectoryServices.AccountManagement.PrincipalContext ctx = 
                        new System.DirectoryServices.AccountManagement.PrincipalContext (System.DirectoryServices.AccountManagement.ContextType.Domain, session.Domain);
                      domain_type   = "ad";
                      domain_cur    = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().ToString();
                    }
                    catch
                    { 
                      domain_type   = "local";
                      domain_cur    = ".";
                      group_cur     = "nogroup"; 
                    }
                
                   // Only the first matching session is used; breaking disposes the iterator,
                   // which closes the server handle.
                   username_cur    = session.User.ToString();
                break;
                }
            }

            // No console user was matched. If a user was stored, a logout is sent for that user.
            // The file is then cleared and the process exits with code 1. If the file is empty,
            // only "Active user not found." is logged before exiting with code 1.
            if (username_cur == null || username_cur == "")
            {
               if (System.IO.File.Exists (state_file))
               {
                  hash_cur  = System.IO.File.ReadAllText (state_file);
                  if (hash_cur == "")
                  {
                     Log_Write( "Active user not found." );
                     Environment.Exit(1);
                  }

                  // Expects the stored text in domain#group#user form; "D#g#u" sends a logout for
                  // u in group g of domain D.
                  string [] hash_state = hash_cur.Split ('#');
                  Send_Data_to_PSC ("--logout", hash_state [2], hash_state [1], hash_state [0], hash_state [2]);
                  if (debug)
                  {
                     Log_Write ("Logout -- Domain: " + hash_state [0] + ", Group: " + hash_state [1] + ", User: " + hash_state [2] );
                  }
               }
               System.IO.File.WriteAllText (state_file, "");
               Environment.Exit(1);
            }

            // Looks the user up in the default domain and takes only the first group returned. Its
            // name has spaces removed and is lowercased, so "Domain Users" becomes "domainusers".
            // Any exception, including a failed lookup, falls back to local values.
            if (domain_type == "ad")
            {
                try
                {
                    System.DirectoryServices.AccountManagement.PrincipalContext ctx =
                   new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain);
                    var uPrincipal = System.DirectoryServices.AccountManagement.UserPrincipal.FindByIdentity(ctx, username_cur);

                    foreach (System.DirectoryServices.AccountManagement.GroupPrincipal group in uPrincipal.GetGroups())
                    {
                        group_cur     = group.SamAccountName.Replace(" ", "").ToLower();
                        break;
                    }
                    displayname = uPrincipal.DisplayName;
                    domain_type = "ad";

                }
                catch
                {
                    domain_type = "local";
                    displayname = username_cur; 
                    domain_cur = ".";
                    group_cur = "nogroup";
                }
            }
            else
            {
                // Local accounts always report domain "." and group "nogroup", with the user name
                // also used as the display name.
                displayname = username_cur;
                domain_cur = ".";
                group_cur = "nogroup";
            }

            // For example "CORP#domainusers#u", or ".#nogroup#u" for a local account. If a domain
            // user had no groups, group_cur stays null, the concatenation treats it as "", and the
            // result is "CORP##u".
            hash_cur = domain_cur + "#" + group_cur + "#" + username_cur;
            // The logout for the old user is sent before the login for the new one. The new string
            // is then saved so the next run compares against it.
            if (hash_old != hash_cur)
            {
                // username_old is "" when no earlier state existed, so no logout is sent on a
                // first run.
                if (username_old != "")
                {
                    Send_Data_to_PSC ("--logout", username_old, group_old, domain_old, username_old);
                    if (debug)
                    {
                       Log_Write ("Logout -- Domain Type: " + domain_type + ", Domain: " + domain_old +
                                           ", Group: " + group_old +
                                           ", User: " + username_old );
                    }
                }

                // In both this call and the logout above, the user name is also passed as the
                // display name.
                if (username_cur != "")
                {
                    Send_Data_to_PSC ("--login", username_cur, group_cur, domain_cur, username_cur);
                    if (debug)
                    {
                       Log_Write ("Login -- Domain Type: " + domain_type + ", Domain: " + domain_cur +
                                           ", Group: " + group_cur +
                                           ", User: " + username_cur );
                    }
                }

                System.IO.File.WriteAllText(state_file, hash_cur);
                // These updates affect only the rest of this process; later runs depend on the
                // file written above.
                username_old    = username_cur;
                group_old       = group_cur;
                domain_old      = domain_cur;
                hash_old        = hash_cur;
            }
            else
            {
                if (username_cur == "")
                {
                    if (username_old != "")
                    {
                        Send_Data_to_PSC ("--logout", username_old, group_old, domain_old, username_old);
                        if (debug)
                        {
                           Log_Write ("Logout -- Domain Type: " + domain_type + ", Domain: " + domain_old +
                                               ", Group: " + group_old +
                                               ", User: " + username_old );
                        }
                    }
                    if (debug) Log_Write ("Active user not found.");
                    username_old = "";
                    group_old = "";
                    domain_old = "";
                }
                else
                {
                    // The state is unchanged, so nothing is sent and the run is only logged when
                    // debugging.
                    if (debug)
                    {
                       Log_Write ("Already Login -- Domain Type: " + domain_type + ", Domain: " + domain_cur +
                                           ", Group: " + group_cur +
                                           ", User: " + username_cur );
                    }
                }
            }
        }

        /// <summary>
        /// A single argument "reload" resends the saved state and exits with code 0. Any other
        /// arguments run detection, which exits with code 1 when no console user is found.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "reload")
            {
                Plugin_reload_users();
                Environment.Exit(0);
            }

            Plugin_active_users();
        }
    }
}
