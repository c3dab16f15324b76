/*
 * Manages one scheduled task that starts the given executable at the current user's sign-in with
 * the highest available run level, using the Task Scheduler COM service through late binding.
 * RegisterOrUpdate validates the path, builds task XML bound to the current user's SID, and
 * registers the task in a dedicated folder, creating the folder if it is missing. GetStatus reads
 * the task back and parses its XML to compare the command and SIDs with the current executable and
 * user. Remove deletes the task and then tries to drop the folder. Each public operation connects
 * a fresh service object and releases every COM object it obtained in a finally block, in reverse
 * order of acquisition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Xml;

namespace DecoyBell
{
    internal static class StartupTaskManager
    {
        /// <summary>
        /// Folder under the scheduler root that holds the task. Remove tries to delete it after
        /// deleting the task.
        /// </summary>
        internal const string TaskFolderName = "FileMon";
        internal const string TaskName = "FileMon Startup";
        /// <summary>
        /// BuildTaskXml writes this as the Exec action's Arguments element.
        /// </summary>
        internal const string StartupArgument = "--startup";

        /// <summary>
        /// Flags value passed to RegisterTask. As the name says, an existing task with the same
        /// name is overwritten instead of rejected, so RegisterOrUpdate can run repeatedly.
        /// </summary>
        private const int TASK_CREATE_OR_UPDATE = 6;
        /// <summary>
        /// Logon type passed to RegisterTask. It matches the InteractiveToken LogonType written
        /// into the XML.
        /// </summary>
        private const int TASK_LOGON_INTERACTIVE_TOKEN = 3;

        // COM HRESULT: File not found / Path not found.
        private const int HRESULT_FILE_NOT_FOUND = unchecked((int)0x80070002);
        private const int HRESULT_PATH_NOT_FOUND = unchecked((int)0x80070003);

        /// <summary>
        /// Returns the executable's full path after three checks, any of which throws: the
        /// monitored-file validation, the absence of '%', and that IsModifiableByNonAdmin rejects
        /// neither the file nor any ancestor directory. The returned FullName is absolute, and it
        /// is exactly what gets written into the task's Command and later compared by GetStatus.
        /// </summary>
        public static string ValidateStartupExecutablePath(string exePath)
        {
            FileInfo target = FileAccessMonitor.ValidateMonitoredFile(exePath);
            // The check runs on the full name, so a '%' in any parent folder name is rejected too,
            // not only one in the file name.
            if (target.FullName.IndexOf('%') >= 0)
            {
                throw new InvalidOperationException(
                    "Choose an executable path without '%' characters. Task Scheduler can expand environment variables in paths.");
            }

            // Elevated sign-in execution must start from an administrator-owned executable and a
            // protected directory.
            ValidateStartupDirectory(target.Directory);
            // The file itself is checked as a non-directory, with subdirectory creation not
            // allowed.
            AssertStartupPathProtected(target.FullName, false, false);
            return target.FullName;
        }

        /// <summary>
        /// Checks every directory from the root down to the given one. Each ancestor is checked
        /// with allowSubdirectoryCreation true, because ancestors.Count is still positive after it
        /// is popped. Only the innermost directory, popped last, is checked with it false. Example:
        /// for C:\A\B the calls are C:\ with true, C:\A with true, then C:\A\B with false.
        /// </summary>
        internal static void ValidateStartupDirectory(DirectoryInfo directory)
        {
            // Walk from the nearest directory up to the root, then check from the root down.
            Stack<DirectoryInfo> ancestors = new Stack<DirectoryInfo>();
            for (DirectoryInfo current = directory; current != null; current = current.Parent)
            {
                ancestors.Push(current);
            }

            while (ancestors.Count > 0)
            {
                DirectoryInfo current = ancestors.Pop();
                AssertStartupPathProtected(current.FullName, true, ancestors.Count > 0);
            }
        }

        /// <summary>
        /// When IsModifiableByNonAdmin returns true, throws UnauthorizedAccessException with the
        /// reported concern text appended. Otherwise it returns with no effect.
        /// </summary>
        private static void AssertStartupPathProtected(string path, bool isDirectory, bool allowSubdirectoryCreation)
        {
            string concern;
            if (SecureProgramDataStore.IsModifiableByNonAdmin(path, isDirectory, allowSubdirectoryCreation, out concern))
            {
                throw new UnauthorizedAccessException(
                    "Elevated sign-in startup requires a protected executable and directory path. " + concern
                    + "\r\n\r\nInstall an administrator-owned copy in a protected folder such as C:\\Program Files\\DecoyBell.");
            }
        }

        /// <summary>
        /// Returns the freshly constructed status, with only its defaults, when either the folder
        /// or the task does not exist. Other COM failures propagate to the caller. Only not-found
        /// errors wrapped in TargetInvocationException, which late-bound InvokeMember produces, are
        /// treated as an absent task.
        /// </summary>
        public static StartupTaskStatus GetStatus(string currentExePath)
        {
            StartupTaskStatus status = new StartupTaskStatus();
            object service = null;
            object root = null;
            object folder = null;
            object registered = null;
            try
            {
                service = ConnectTaskService();
                root = Invoke(service, "GetFolder", "\\");

                try
                {
                    folder = Invoke(root, "GetFolder", TaskFolderName);
                }
                catch (TargetInvocationException tie)
                {
                    if (IsNotFoundComError(tie.InnerException))
                    {
                        return status;
                    }
                    throw;
                }

                try
                {
                    registered = Invoke(folder, "GetTask", TaskName);
                }
                catch (TargetInvocationException tie2)
                {
                    if (IsNotFoundComError(tie2.InnerException))
                    {
                        return status;
                    }
                    throw;
                }

                status.IsRegistered = true;
                object enabled = GetProperty(registered, "Enabled");
                // Enabled comes back boxed, so anything other than a boxed true counts as
                // disabled.
                status.IsEnabled = enabled is bool && (bool)enabled;
                string xml = GetProperty(registered, "Xml") as string;
                string command = ExtractCommandFromTaskXml(xml);
                status.RegisteredExecutablePath = command;

                string triggerSid;
                string principalSid;
                ExtractUserSidsFromTaskXml(xml, out triggerSid, out principalSid);
                string currentSid = GetCurrentUserSid();
                // Reports the trigger SID, falling back to the principal SID when the trigger has
                // none.
                status.RegisteredUserSid = !string.IsNullOrEmpty(triggerSid) ? triggerSid : principalSid;
                // Matches only when both SIDs are present and each equals the current user's SID,
                // ignoring case. A task whose trigger and principal name different users never
                // matches.
                status.MatchesCurrentUser = !string.IsNullOrEmpty(triggerSid) && !string.IsNullOrEmpty(principalSid)
                    && string.Equals(triggerSid, currentSid, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(principalSid, currentSid, StringComparison.OrdinalIgnoreCase);

                if (!string.IsNullOrEmpty(command) && !string.IsNullOrEmpty(currentExePath))
                {
                    try
                    {
                        // Quotes are trimmed in case the Command holds a quoted path. Both sides
                        // go through GetFullPath so differently formatted paths compare equal. An
                        // exception from a malformed path leaves the match false.
                        string registeredFull = Path.GetFullPath(command.Trim('"'));
                        string currentFull = Path.GetFullPath(currentExePath);
                        status.MatchesCurrentExecutable = string.Equals(
                            registeredFull,
                            currentFull,
                            StringComparison.OrdinalIgnoreCase);
                    }
                    catch
                    {
                        status.MatchesCurrentExecutable = false;
                    }
                }

                return status;
            }
            finally
            {
                // ReleaseCom ignores nulls, so early returns and exceptions thrown before some
                // objects were obtained need no special handling.
                ReleaseCom(registered);
                ReleaseCom(folder);
                ReleaseCom(root);
                ReleaseCom(service);
            }
        }

        /// <summary>
        /// Validation, SID lookup and XML building all happen before the service is contacted, so
        /// an invalid path throws without touching the scheduler.
        /// </summary>
        public static void RegisterOrUpdate(string exePath)
        {
            string fullExePath = ValidateStartupExecutablePath(exePath);
            string currentSid = GetCurrentUserSid();
            string taskXml = BuildTaskXml(fullExePath, currentSid);

            object service = null;
            object root = null;
            object folder = null;
            object newFolder = null;
            object result = null;
            try
            {
                service = ConnectTaskService();
                root = Invoke(service, "GetFolder", "\\");

                try
                {
                    folder = Invoke(root, "GetFolder", TaskFolderName);
                }
                catch (TargetInvocationException tie)
                {
                    if (IsNotFoundComError(tie.InnerException))
                    {
                        // Only a not-found error leads to folder creation. The created folder is
                        // kept in its own variable so the finally block releases it.
                        newFolder = Invoke(root, "CreateFolder", TaskFolderName, null);
                    }
                    else
                    {
                        throw;
                    }
                }

                // Exactly one of folder and newFolder is non-null here, because a failed GetFolder
                // either created the folder or rethrew.
                object taskFolder = newFolder != null ? newFolder : folder;
                // User and password are passed as null. The principal and logon type come from the
                // XML's UserId and the interactive-token constant.
                result = Invoke(
                    taskFolder,
                    "RegisterTask",
                    TaskName,
                    taskXml,
                    TASK_CREATE_OR_UPDATE,
                    null,
                    null,
                    TASK_LOGON_INTERACTIVE_TOKEN,
                    null);
            }
            finally
            {
                ReleaseCom(result);
                ReleaseCom(newFolder);
                ReleaseCom(folder);
                ReleaseCom(root);
                ReleaseCom(service);
            }
        }

        /// <summary>
        /// Returns true only when DeleteTask succeeded. A missing folder or task returns false, and
        /// other scheduler errors propagate.
        /// </summary>
        public static bool Remove()
        {
            object service = null;
            object root = null;
            object folder = null;
            try
            {
                service = ConnectTaskService();
                root = Invoke(service, "GetFolder", "\\");
                try
                {
                    folder = Invoke(root, "GetFolder", TaskFolderName);
                }
                catch (TargetInvocationException tie)
                {
                    if (IsNotFoundComError(tie.InnerException))
                    {
                        return false;
                    }
                    throw;
                }

                bool removed = false;
                try
                {
                    Invoke(folder, "DeleteTask", TaskName, 0);
                    removed = true;
                }
                catch (TargetInvocationException tie2)
                {
                    if (!IsNotFoundComError(tie2.InnerException))
                    {
                        throw;
                    }
                }

                // Remove the dedicated folder when it is empty. Leave it if other tasks exist.
                try
                {
                    // Attempted even when the task was already absent, so a leftover empty folder
                    // is still cleared.
                    Invoke(root, "DeleteFolder", TaskFolderName, 0);
                }
                catch
                {
                    // Folder may not be empty or may not exist; task deletion already completed.
                }

                return removed;
            }
            finally
            {
                ReleaseCom(folder);
                ReleaseCom(root);
                ReleaseCom(service);
            }
        }

        /// <summary>
        /// Builds the task definition with XmlWriter, so the path and SID are escaped as element
        /// text. The Author id links the Actions Context to the Principal. Both the logon trigger
        /// and the principal carry the same SID, which is the pair GetStatus compares for
        /// MatchesCurrentUser.
        /// </summary>
        internal static string BuildTaskXml(string fullExePath, string userSid)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.Unicode;
            settings.Indent = true;
            StringBuilder builder = new StringBuilder();

            using (StringWriter stringWriter = new StringWriter(builder))
            using (XmlWriter writer = XmlWriter.Create(stringWriter, settings))
            {
                const string ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
                writer.WriteStartDocument();
                writer.WriteStartElement("Task", ns);
                writer.WriteAttributeString("version", "1.2");

                writer.WriteStartElement("RegistrationInfo", ns);
                writer.WriteElementString("Description", ns, "Launches DecoyBell elevated at Windows sign-in.");
                writer.WriteEndElement();

                writer.WriteStartElement("Triggers", ns);
                writer.WriteStartElement("LogonTrigger", ns);
                writer.WriteElementString("Enabled", ns, "true");
                writer.WriteElementString("UserId", ns, userSid);
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.WriteStartElement("Principals", ns);
                writer.WriteStartElement("Principal", ns);
                writer.WriteAttributeString("id", "Author");
                writer.WriteElementString("UserId", ns, userSid);
                writer.WriteElementString("LogonType", ns, "InteractiveToken");
                writer.WriteElementString("RunLevel", ns, "HighestAvailable");
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.WriteStartElement("Settings", ns);
                // IgnoreNew means a trigger that fires while an instance is still running starts
                // nothing.
                writer.WriteElementString("MultipleInstancesPolicy", ns, "IgnoreNew");
                writer.WriteElementString("DisallowStartIfOnBatteries", ns, "false");
                writer.WriteElementString("StopIfGoingOnBatteries", ns, "false");
                writer.WriteElementString("AllowHardTerminate", ns, "false");
                writer.WriteElementString("StartWhenAvailable", ns, "false");
                writer.WriteElementString("RunOnlyIfNetworkAvailable", ns, "false");
                writer.WriteStartElement("IdleSettings", ns);
                writer.WriteElementString("StopOnIdleEnd", ns, "false");
                writer.WriteElementString("RestartOnIdle", ns, "false");
                writer.WriteEndElement();
                writer.WriteElementString("AllowStartOnDemand", ns, "true");
                writer.WriteElementString("Enabled", ns, "true");
                writer.WriteElementString("Hidden", ns, "false");
                writer.WriteElementString("RunOnlyIfIdle", ns, "false");
                writer.WriteElementString("WakeToRun", ns, "false");
                // PT0S sets no execution time limit, so the scheduler does not stop a long-running
                // instance.
                writer.WriteElementString("ExecutionTimeLimit", ns, "PT0S");
                writer.WriteElementString("Priority", ns, "7");
                writer.WriteEndElement();

                writer.WriteStartElement("Actions", ns);
                writer.WriteAttributeString("Context", "Author");
                writer.WriteStartElement("Exec", ns);
                writer.WriteElementString("Command", ns, fullExePath);
                writer.WriteElementString("Arguments", ns, StartupArgument);
                // The working directory is the executable's own folder.
                writer.WriteElementString("WorkingDirectory", ns, Path.GetDirectoryName(fullExePath));
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.WriteEndElement();
                writer.WriteEndDocument();
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the text of the first Exec Command found anywhere in the document. Returns null
        /// for empty input, a missing node, or XML that fails to parse.
        /// </summary>
        internal static string ExtractCommandFromTaskXml(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return null;
            try
            {
                XmlDocument doc = new XmlDocument();
                // Disable the external resolver so external entities cannot be resolved.
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("t", "http://schemas.microsoft.com/windows/2004/02/mit/task");
                XmlNode node = doc.SelectSingleNode("//t:Actions/t:Exec/t:Command", ns);
                return node != null ? node.InnerText : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads only the first LogonTrigger UserId and the first Principal UserId. Both outputs
        /// start null and are reset to null on any parse failure, so a caller never receives a
        /// partly read pair.
        /// </summary>
        internal static void ExtractUserSidsFromTaskXml(string xml, out string triggerUserSid, out string principalUserSid)
        {
            triggerUserSid = null;
            principalUserSid = null;
            if (string.IsNullOrEmpty(xml)) return;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("t", "http://schemas.microsoft.com/windows/2004/02/mit/task");
                XmlNode triggerNode = doc.SelectSingleNode("//t:Triggers/t:LogonTrigger/t:UserId", ns);
                XmlNode principalNode = doc.SelectSingleNode("//t:Principals/t:Principal/t:UserId", ns);
                triggerUserSid = triggerNode != null ? triggerNode.InnerText : null;
                principalUserSid = principalNode != null ? principalNode.InnerText : null;
            }
            catch
            {
                triggerUserSid = null;
                principalUserSid = null;
            }
        }

        /// <summary>
        /// Throws instead of returning null, so RegisterOrUpdate never writes a task with an empty
        /// UserId.
        /// </summary>
        private static string GetCurrentUserSid()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                if (identity == null || identity.User == null)
                {
                    throw new InvalidOperationException("Could not resolve current Windows user SID.");
                }
                return identity.User.Value;
            }
        }

        /// <summary>
        /// Creates the scheduler object from its ProgID and calls Connect with all-null arguments,
        /// which targets the local computer as the current user. If Connect fails, the object is
        /// released before rethrowing, so callers only ever hold a connected service.
        /// </summary>
        private static object ConnectTaskService()
        {
            Type serviceType = Type.GetTypeFromProgID("Schedule.Service");
            if (serviceType == null)
            {
                throw new InvalidOperationException("Windows Task Scheduler COM service (Schedule.Service) is unavailable.");
            }

            object service = Activator.CreateInstance(serviceType);
            try
            {
                Invoke(service, "Connect", null, null, null, null);
                return service;
            }
            catch
            {
                ReleaseCom(service);
                throw;
            }
        }

        // Late-bound COM invocation.
        private static object Invoke(object target, string methodName, params object[] args)
        {
            // A failure inside the COM method arrives as a TargetInvocationException with the
            // COMException inside. That is why callers inspect InnerException.
            return target.GetType().InvokeMember(
                methodName,
                BindingFlags.InvokeMethod,
                null,
                target,
                args);
        }

        /// <summary>
        /// Reads a property through the same late binding. It is used for the task's Enabled and
        /// Xml values.
        /// </summary>
        private static object GetProperty(object target, string propertyName)
        {
            return target.GetType().InvokeMember(
                propertyName,
                BindingFlags.GetProperty,
                null,
                target,
                null);
        }

        /// <summary>
        /// For COM errors, matches the two HRESULTs above. Otherwise it matches the managed file
        /// and directory not-found exceptions. A null exception returns false.
        /// </summary>
        private static bool IsNotFoundComError(Exception ex)
        {
            COMException com = ex as COMException;
            if (com != null)
            {
                return com.ErrorCode == HRESULT_FILE_NOT_FOUND || com.ErrorCode == HRESULT_PATH_NOT_FOUND;
            }
            return ex is FileNotFoundException || ex is DirectoryNotFoundException;
        }

        /// <summary>
        /// FinalReleaseComObject drops all of the runtime wrapper's references at once. Nulls and
        /// non-COM objects are skipped, and release errors are swallowed so cleanup in finally
        /// blocks never replaces the exception already in flight.
        /// </summary>
        private static void ReleaseCom(object obj)
        {
            if (obj != null && Marshal.IsComObject(obj))
            {
                try
                {
                    Marshal.FinalReleaseComObject(obj);
                }
                catch
                {
                }
            }
        }
    }
}
