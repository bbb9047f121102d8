/*
 * Loads the Team Foundation client assemblies at run time, matching the Visual Studio version
 * found in the registry, and drives work items and version control through reflection and dynamic
 * calls, so nothing here binds to those assemblies at compile time. InitializeURI must succeed
 * first: it probes the install, loads the four assemblies, resolves the reflected types, and
 * builds the project collection, work item store and version control server that the other public
 * methods use. Those methods check in files with linked work items, link or unlink a work item and
 * a changeset, create a work item, and return query results as one quoted, tab-separated string.
 * Failures come back as -1, 0 or an error string, with the detail left in the shared lastError
 * field that callers read through LastError().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using Microsoft.Win32;

namespace TFSWorkItemLink
{
    /// <summary>
    /// Class to interface with Microsoft Team Foundation Services using the Visual Studio Client Object Model
    /// </summary>    
	public class TFSWorkItem
	{
        private static string TeamFoundationCommonLib = "Microsoft.TeamFoundation.Common, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
        private static string TeamFoundationClientLib = "Microsoft.TeamFoundation.Client, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
        private static string TeamFoundationVersionControlLib = "Microsoft.TeamFoundation.VersionControl.Client, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
        private static string TeamFoundationWorkItemTrackingClientLib = "Microsoft.TeamFoundation.WorkItemTracking.Client, Version={0}, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        /// <summary>
        /// Set to true only by a fully successful InitializeURI and never reset here, so a later
        /// failed InitializeURI leaves it as it was.
        /// </summary>
        private bool urlInitialized;
        private Uri tfsConnectionURI;
        private string connectionURI;

        /// <summary>
        /// Held as Object because their types exist only in the runtime-loaded assemblies; callers
        /// reach their members through dynamic or reflection. Each stays null until InitializeURI
        /// creates it.
        /// </summary>
        private Object tfs;
        private Object workItemStore;
        private Object versionControlServer;

        /// <summary>
        /// Shared error channel: loadAssembly and ValidateInstall append to it with " : "
        /// separators, while most public methods overwrite it. It is only cleared by InitializeURI
        /// and loadTFSAssemblies.
        /// </summary>
        private string lastError;

        /// <summary>
        /// Set by ValidateInstall to the version of the first Visual Studio install found;
        /// loadAssembly substitutes it into the templates above.
        /// </summary>
        private string teamFoundationVersion;
        private string teamFoundationInstallPath;

        /// <summary>
        /// Resolved by loadTFSAssemblies from the version control assembly and used to build
        /// arrays, parse enums and look up the CheckIn overload. Assembly.GetType returns null for
        /// a name it cannot find, so any of these can be null even when loading succeeded.
        /// </summary>
        private Type WorkItemCheckinInfoType;
        private Type CheckInNoteType;
        private Type CheckInNoteFieldValueType;
        private Type PendingChangesType;
        private Type WorkspaceType;
        private Type recurseType;
        private Type wiAssociateType;
        private Type PolicyOverrideType;

        private Assembly teamFoundationCommonAssembly;
        private Assembly teamFoundationClientAssembly;
        private Assembly teamFoundationVersionControlAssembly;
        private Assembly teamFoundationWorkItemTrackingAssembly;


        /// <summary>
        /// Load Team Foundation Common Assembly
        /// </summary>
        /// <param name="assemblyString"></param>
        private void loadTeamFoundationCommonAssembly(string assemblyString = "")
        {
            // Loads at most once: a loaded assembly is kept, while a failed load leaves the field
            // null, so the next call tries again.
            if (this.teamFoundationCommonAssembly == null)
            {
                // An empty argument falls back to the class template; a non-empty one is used as
                // given and still goes through String.Format in loadAssembly.
                if (assemblyString.Length == 0)
                {
                    assemblyString = TeamFoundationCommonLib;
                }

                teamFoundationCommonAssembly = loadAssembly(assemblyString);
            }
        }

        /// <summary>
        /// Load Team Foundation Client Assembly
        /// </summary>
        /// <param name="assemblyString"></param>
        private void loadTeamFoundationClientAssembly(string assemblyString = "")
        {
            if (this.teamFoundationClientAssembly == null)
            {
                if (assemblyString.Length == 0)
                {
                    assemblyString = TeamFoundationClientLib;
                }

                teamFoundationClientAssembly = loadAssembly(assemblyString);
            }
        }

        /// <summary>
        /// Load Team Foundation Version Control Assembly
        /// </summary>
        /// <param name="assemblyString"></param>
        private void loadTeamFoundationVersionControlAssembly(string assemblyString = "")
        {
            if (this.teamFoundationVersionControlAssembly == null)
            {
                if (assemblyString.Length == 0)
                {
                    assemblyString = TeamFoundationVersionControlLib;
                }

                teamFoundationVersionControlAssembly = loadAssembly(assemblyString);
            }
        }

        /// <summary>
        /// Load Team Foundation Work Item Tracking Assembly
        /// </summary>
        /// <param name="assemblyString"></param>
        private void loadTeamFoundationWorkItemTrackingAssembly(string assemblyString = "")
        {
            if (this.teamFoundationWorkItemTrackingAssembly == null)
            {
                if (assemblyString.Length == 0)
                {
                    assemblyString = TeamFoundationWorkItemTrackingClientLib;
                }

                teamFoundationWorkItemTrackingAssembly = loadAssembly(assemblyString);
            }
        }


        /// <summary>
        /// Load the required Team Foundation assemblies and resolve the types used
        /// </summary>
        /// <returns></returns>
        private Boolean loadTFSAssemblies()
        {
            // Cleared first so the failure text built below holds only the messages appended by
            // loadAssembly during this call.
            this.lastError = "";

            loadTeamFoundationClientAssembly();
            loadTeamFoundationCommonAssembly();
            loadTeamFoundationVersionControlAssembly();
            loadTeamFoundationWorkItemTrackingAssembly();

            // All four must load; a single null makes the whole load fail, although the assemblies
            // that did load stay cached in their fields.
            bool result = teamFoundationClientAssembly != null &&
                            teamFoundationCommonAssembly != null &&
                            teamFoundationVersionControlAssembly != null &&
                            teamFoundationWorkItemTrackingAssembly != null;


            if (result)
            {
                this.WorkItemCheckinInfoType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.WorkItemCheckinInfo");
                this.CheckInNoteType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.CheckinNote");
                this.CheckInNoteFieldValueType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.CheckinNoteFieldValue");
                this.PendingChangesType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.PendingChange");
                this.WorkspaceType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.Workspace");
                this.recurseType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.RecursionType");
                this.wiAssociateType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.WorkItemCheckinAction");
                this.PolicyOverrideType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.PolicyOverrideInfo");

                return result;
            }

            // The prefix goes in front of the per-assembly messages, giving e.g. "Failed to load
            // TFS Assemblies : Error loading assembly: ... : <exception message>".
            lastError = "Failed to load TFS Assemblies : " + lastError;

            return result;
        }

        /// <summary>
        /// Helper to load an assembly by name for the detected Team Foundation version
        /// </summary>
        /// <param name="assemblyString"></param>
        /// <returns></returns>
        private Assembly loadAssembly( string assemblyString)
        {
            Assembly result;

            if (assemblyString.Length != 0)
            {
                try
                {
                    // Formats the template with the detected version before loading; Assembly.Load
                    // throws when no assembly with that exact identity can be resolved, which the
                    // catch turns into a null result.
                    result = Assembly.Load(String.Format( assemblyString,teamFoundationVersion));
                }
                catch (Exception ex)
                {
                    // Appends rather than overwrites, so several failed loads in one
                    // loadTFSAssemblies pass are all reported, joined by " : ".
                    if (this.lastError.Length != 0)
                    {
                        this.lastError += " : ";
                    }

                    this.lastError += "Error loading assembly: " + assemblyString + " : " + ex.Message;
                    result = null;
                }
            }
            else
            {
                // This branch replaces lastError outright instead of appending to it.
                lastError = "Assembly name not set";
                return null;
            }

            return result;
        }


        /// <summary>
        /// Validate that Team Explorer or Visual Studio is installed
        /// </summary>
        private void ValidateInstall()
        {
            teamFoundationInstallPath = null;
            teamFoundationVersion = "13.0.0.0"; // set default build to current

            // On a 64-bit OS the keys are read under Wow6432Node, the registry view for 32-bit
            // applications; Registry.GetValue returns the null default here when the key or value
            // is absent.
            if (Environment.Is64BitOperatingSystem)
            {
                teamFoundationInstallPath = (String)(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\VisualStudio\\13.0\\", "InstallDir", null));

                if (teamFoundationInstallPath != null) { teamFoundationVersion = "13.0.0.0";}

                // Each later probe runs only while the path is still null, so once a version is
                // found the older keys are not read.
                if (teamFoundationInstallPath == null)
                {
                    teamFoundationInstallPath = (String)(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\VisualStudio\\12.0\\", "InstallDir", null));

                    if (teamFoundationInstallPath != null) { teamFoundationVersion = "12.0.0.0"; }
                }
                if (teamFoundationInstallPath == null)
                {
                    teamFoundationInstallPath = (String)(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\VisualStudio\\11.0\\", "InstallDir", null));
    
                    if (teamFoundationInstallPath != null) { teamFoundationVersion = "11.0.0.0"; }
                }
                if (teamFoundationInstallPath == null)
                {
                    teamFoundationInstallPath = (String)(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\VisualStudio\\10.0\\", "InstallDir", null));

                    if (teamFoundationInstallPath != null) { teamFoundationVersion = "10.0.0.0"; }
                }
            }
            else // 32-bit
            {
                teamFoundationInstallPath = (String)(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\VisualStudio\\13.0\\", "InstallDir", null));

                if (teamFoundationInstallPath != null) { teamFoundationVersion = "13.0.0.0"; }

                if (teamFoundationInstallPath == null)
                {
                    teamFoundationInstallPath = (String)(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\VisualStudio\\12.0\\", "InstallDir", null));
                    if (teamFoundationInstallPath != null) { teamFoundationVersion = "12.0.0.0"; }
                }

                if (teamFoundationInstallPath == null)
                {
                    teamFoundationInstallPath = (String)(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\VisualStudio\\11.0\\", "InstallDir", null));
                    if (teamFoundationInstallPath != null) { teamFoundationVersion = "11.0.0.0"; }
                }

                if (teamFoundationInstallPath == null)
                {
                    teamFoundationInstallPath = (String)(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\VisualStudio\\10.0\\", "InstallDir", null));
                    if (teamFoundationInstallPath != null) { teamFoundationVersion = "10.0.0"; }
                }

                // teamFoundationVersion is never null at this point, so this test comes down to
                // whether any install path was found; the message is only added in the 32-bit
                // branch.
                if( teamFoundationVersion == null || teamFoundationInstallPath == null)
                {
                    if (lastError.Length != 0)
                    {
                        this.lastError += " : ";
                    }

                    lastError += "Team Explorer or Visual Studio (2011 or 2012) version not found. Check the Visual Studio installation. : ";
                }
            }
        }


        /// <summary>
        /// instantiate an instance of TFS Team Project Collection
        /// </summary>
        /// <returns></returns>
        private object InstanceOfTfsTeamProjectCollection()
        {
            try
            {
                // Needs the client assembly and the URI set by InitializeURI; otherwise nothing is
                // created and the current tfs value, null on a first call, is returned unchanged.
                if (teamFoundationClientAssembly != null && tfsConnectionURI != null)
                {
                    Type type = teamFoundationClientAssembly.GetType("Microsoft.TeamFoundation.Client.TfsTeamProjectCollection");

                    // Creates a TfsTeamProjectCollection through its constructor that takes the
                    // collection Uri.
                    tfs = Activator.CreateInstance(type, tfsConnectionURI);
                }

                return tfs;
            }
            catch (Exception ex)
            {
                lastError = "Failed to create Team Project Collection instance. : " + ex.Message;

                return null;
            }
        }

        private object InstanceOfWorkItemStore()
        {
            try
            {
                // Depends on tfs being created first, which is why InitializeURI builds the
                // project collection before this store.
                if (teamFoundationWorkItemTrackingAssembly != null && tfs != null)
                {
                    Type type = teamFoundationWorkItemTrackingAssembly.GetType("Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemStore");

                    // The store is built from the collection's absolute URI string rather than
                    // from the tfs object.
                    workItemStore = Activator.CreateInstance(type, tfsConnectionURI.AbsoluteUri);
                }

                return workItemStore;
            }
            catch (Exception ex)
            {
                lastError = "Failed to create Work Item Store instance. : " + ex.Message;

                return null;
            }
        }

        /// <summary>
        /// Instantiate a new instance of Visual Studio Version Control Server class and set the TF Server
        /// </summary>
        /// <returns></returns>
        private Object InstanceOfVersionControlServer()
        {
            Boolean found = false;

            try
            {
                // Like the store, this requires tfs, and it also reads the client assembly to find
                // the collection type.
                if (teamFoundationVersionControlAssembly != null && tfs != null)
                {
                    Type versionControlServerType = teamFoundationVersionControlAssembly.GetType("Microsoft.TeamFoundation.VersionControl.Client.VersionControlServer");
                    Type tfsType = teamFoundationClientAssembly.GetType("Microsoft.TeamFoundation.Client.TfsTeamProjectCollection");

                    MethodInfo method = null;

                    // Scans the public methods for a GetService overload that has a parameter
                    // whose type is named "Type", the non-generic GetService(Type); a
                    // parameterless generic GetService<T> has no such parameter and is passed
                    // over. The first match ends both loops.
                    foreach (MethodInfo  testMethod in tfsType.GetMethods())
                    {
                        if (testMethod.Name == "GetService")
                        {
                            foreach (ParameterInfo parameter in testMethod.GetParameters())
                            {
                                if (parameter.ParameterType.Name == "Type")
                                {
                                    found = true;
                                    method = testMethod;
                                    break;
                                }
                            }
                        }
                        if (found) break;
                    }

                    if (found)
                    {
                        object[] args = { versionControlServerType };

                        // Invokes GetService(typeof VersionControlServer) on the collection; if no
                        // overload matched, versionControlServer keeps its previous value.
                        versionControlServer = method.Invoke(tfs, args);
                    }
                }

                return versionControlServer;
            }
            catch (Exception ex)
            {
                lastError = "Failed to create Version Control Server instance. : " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// constructor that initializes the connection state
        /// </summary>
        public TFSWorkItem()
        {
            // Starts with an empty URI and urlInitialized false; no assembly is loaded until
            // InitializeURI is called.
            this.connectionURI = "";
            this.urlInitialized = false;
        }

        public bool URLInitialized()
        {
            return this.urlInitialized;
        }

        /// <summary>
        /// Check in a changeset to TFS using passed in file names in current Workspace
        /// </summary>
        /// <param name="FileNames">Filenames array</param>
        /// <param name="WorkSpaceName">Current Workspace Name</param>
        /// <param name="UserName">Firstname Lastname (can be null to use logged in user).</param>
        /// <param name="Comment">TFS Checkin comment</param>
        /// <param name="WorkItemIDs">Comma separated list of associated work item ids to associate with changeset</param>
        /// <param name="CheckinNote">TFS Checkin notes comma separated key/value pairs</param>
        /// <returns></returns>
        public int CheckInRevisionWithWorkItems(string FileNames, string WorkSpaceName, string UserName, string Comment, string WorkItemIDs, string CheckinNote ,string PolicyOverrideInfo)
        {

            // Stays 0 when tfs or the version control server is missing, or when no pending
            // changes match; -1 means CheckIn threw, and any other value is what CheckIn returned.
            int result=0;
            int index=0;

// get user name
            string user = UserName;

 
            if (tfs != null && versionControlServer != null)
            {
                dynamic vcServer = versionControlServer;

                // An empty or whitespace UserName falls back to the identity the version control
                // server is authenticated as.
                if (string.IsNullOrWhiteSpace(user))
                {
                    user = vcServer.AuthorizedUser;
                }

                // Finds the named workspace for that user; a null result leads to the final else,
                // which returns 0.
                dynamic workspace =  vcServer.GetWorkspace(WorkSpaceName,user);

                object note = null;

                if (workspace != null)
                {
                    //  Get all the pending changes for this workspace.
                    string[] fileArray = FileNames.Split(',');

                    // These enums live in the runtime-loaded assembly, so their values are parsed
                    // by name from the types resolved in loadTFSAssemblies.
                    dynamic fullRecursion = Enum.Parse(recurseType, "Full");
                    dynamic associateAction = Enum.Parse(wiAssociateType, "Associate");

                    // FileNames is a comma-separated list of paths, each searched with full
                    // recursion, so a folder path picks up every pending change below it.
                    dynamic pendingChanges = workspace.GetPendingChanges(fileArray, fullRecursion, false);


                    // When no pending change matches, nothing is checked in and the method returns
                    // 0 without setting lastError.
                    if (pendingChanges != null && pendingChanges.Length != 0)
                    {
                        string noteText = CheckinNote;

                        if (string.IsNullOrEmpty(noteText))
                        {
                            noteText = "Note=Checked in from Toad"; // default
                        }

                        // Splits the note text into name=value pairs, e.g.
                        // "Reviewer=QA,Tested=Yes" gives two CheckinNoteFieldValue slots.
                        string[] dataFields = noteText.Split(',');
                        int fieldCount = dataFields.Length;

                        if( fieldCount <= 0)
                        {
                            fieldCount = 1;
                        }

                        var fields = Array.CreateInstance(CheckInNoteFieldValueType, fieldCount);

                        if (dataFields.Length > 0)
                        {
                            index = 0;

                            foreach (string dataField in dataFields)
                            {
                                // Double quotes are stripped before splitting on '=', so
                                // "\"Reviewer\"=\"QA\"" becomes ["Reviewer","QA"], which is passed
                                // as the two constructor arguments. A pair with no '=' or with
                                // more than one yields a count other than 2 and leaves a null
                                // slot, since index still moves on.
                                string[] dataInfo = dataField.Replace("\"", "").Split('=');

                                if (dataInfo.Length == 2)
                                {
                                   var fieldValue = Activator.CreateInstance(this.CheckInNoteFieldValueType, dataInfo);

                                   fields.SetValue(fieldValue, index);
                                }
                                index++;
                            }

                            // Creates the CheckinNote via Activator with the fields array as the
                            // constructor argument.
                            note = Activator.CreateInstance(this.CheckInNoteType, fields);
                        }

 // associated work item array
                        int[] idArray = Array.ConvertAll((WorkItemIDs ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries), int.Parse);


// copy workitem array to Workitemarray
                        fieldCount = idArray.Length;

                        // The array always has at least one slot, so with no ids CheckIn receives
                        // a one-element array holding null.
                        if (fieldCount <= 0)
                        {
                            fieldCount = 1;
                        }

                        var itemArray = Array.CreateInstance(this.WorkItemCheckinInfoType, fieldCount);

                        dynamic workitemstore = this.workItemStore;

                        index = 0;
                        // index advances only for work items the store returns, so ids that return
                        // null leave unused null slots at the end of the array.
                        foreach (int id in idArray)
                        {
                            var wi = workitemstore.GetWorkItem(id);

                            if (wi != null)
                            {
                                object[] args = { wi, associateAction };
                                var checkinInfo = Activator.CreateInstance(this.WorkItemCheckinInfoType, args);

                                itemArray.SetValue(checkinInfo, index);
                                index++;
                            }
                        }


                        // This one-element array exists only so changes.GetType() supplies the
                        // PendingChange[] parameter type for the overload lookup below.
                        var changes = Array.CreateInstance(this.PendingChangesType, 1);

                        // Picks the CheckIn overload by its exact parameter types (changes,
                        // author, comment, note, work items, policy override); if that overload
                        // does not exist the lookup returns null and result stays 0.
                        MethodInfo method = this.WorkspaceType.GetMethod("CheckIn", new Type[] { changes.GetType(), typeof(String),  typeof(String), CheckInNoteType, itemArray.GetType(), PolicyOverrideType});
 
                        if( method != null)
                        {
                            try
                            {
                                // The last argument passes null as the policy override.
                                object[] args = { pendingChanges, user, Comment, note, itemArray, null };

                                result = (int)method.Invoke(workspace, args);
                            }
                            catch (Exception ex)
                            {
                                this.lastError = "Error checking in changeset with workitems in TFSWorkitemLink.dll : " + ex.Message;
                                return -1;
                            }
                        }
                        else
                        {
                            this.lastError = "Error getting Checkin method for Workspace in TFSWorkitemLink.dll";
                        }
					}

                }
                else
                {
                    // Reached when GetWorkspace returned null; the method returns 0 with this
                    // message.
                    this.lastError = "There are no pending changes to check in";
                    return 0;
                }
            }


            return result;
        }

        /// <summary>
        /// Associate Work ItemLink with Changeset
        /// </summary>
        /// <param name="WorkItemID">Work Item Id</param>
        /// <param name="ChangeSetID">Changeset Id</param>
        /// <param name="Resolve">currently not implemented</param>
        /// <param name="Comment">Associated comment for the link</param>
        /// <returns></returns>
        public int LinkWorkItemToChangeset(int WorkItemID, int ChangeSetID, bool Resolve, string Comment)
        {

            try
            {
                // Uses the store and server from InitializeURI; if either is null, the dynamic
                // call throws and the catch returns -1.
                dynamic store = workItemStore;

                dynamic wi = store.GetWorkItem(WorkItemID);

                if (wi != null)
                {
                    dynamic vcServer = versionControlServer;

                    // Fetches the changeset with both boolean flags set; a missing changeset is
                    // reported through lastError with -1.
                    dynamic changeset = vcServer.GetChangeset(ChangeSetID, true, true);

                    if (changeset != null)
                    {
                        var clinkids = this.teamFoundationCommonAssembly.GetType("Microsoft.TeamFoundation.ArtifactLinkIds").GetField("Changeset");

                        // Looks up the registered link type by its name "Fixed in Changeset" and
                        // pairs it with the changeset's artifact URI to build an ExternalLink.
                        dynamic linkType = store.RegisteredLinkTypes["Fixed in Changeset"];

                        Type eLinkType = this.teamFoundationWorkItemTrackingAssembly.GetType("Microsoft.TeamFoundation.WorkItemTracking.Client.ExternalLink");

                        object[] args = { linkType, changeset.ArtifactUri.AbsoluteUri };

                        object link = Activator.CreateInstance(eLinkType, args);


                        if (link != null)
                        {
                            dynamic l = link;

                            // Adds and saves only when the work item does not already contain the
                            // link. Returns 1 after saving, the work item id when it was already
                            // linked, and -1 for every failure.
                            if ((wi.Links.Contains(l) == false))
                            {
                                dynamic links = wi.Links;

                                links.Add(l);

                                // The history entry is saved together with the new link in the one
                                // Save call.
                                wi.History = "Automatically associated with changeset " + ChangeSetID;

                                wi.Save();

                                return 1;
                            }
                            else
                            {
                                this.lastError = "Changeset " + ChangeSetID + " is already associated with WorkItem " + WorkItemID;
                                return WorkItemID;
                            }
                        }
                        else
                        {
                            this.lastError = "Failed to add work item link for changeset";
                            return -1;
                        }
                    }
                    else
                    {
                        this.lastError = "ChangeSet " + ChangeSetID + " does not exist.";
                        return -1;
                    }
                }
                else
                {
                    this.lastError = "WorkItem " + WorkItemID + " does not exist.";
                    return -1;
                }
            }
            catch (Exception ex)
            {
                this.lastError = string.Format("Error linking Work Item Id: {0} to Changeset Id: {1} in TFSWorkitemLink.dll : " + ex.Message, WorkItemID, ChangeSetID);
                return -1;
            }
        }

        /// <summary>
        /// Retrieve work items of a stored query for team projects
        /// </summary>
        /// <param name="TeamProject">'|' separated list of team projects</param>
        /// <param name="Folder">query folder, empty for "Team Queries"</param>
        /// <param name="QueryName">query name</param>
        /// <returns></returns>
        public string GetWorkItems(string TeamProject, string Folder, string QueryName)
        {
            string workitems = "";

            dynamic workitemstore = this.workItemStore;

            List<object> Result = new List<object>();

            // Projects are '|' separated with empty entries dropped, so "A|B||C" queries A, B and
            // C in turn and all hits are gathered into one list.
            string[] projectArray = TeamProject.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

            try
            {
                foreach (string project in projectArray)
                {
                    // An empty Folder is replaced on the first pass and the replacement holds for
                    // every later project.
                    if ((workitemstore != null) && (Folder.Equals("")))
                    {
                        Folder = "Team Queries";
                    }

                    // Resolves the stored query by project, then folder, then query name; a
                    // missing name throws inside the try and the method returns the error string.
                    dynamic queryDefinition = workitemstore.Projects[project].QueryHierarchy[Folder][QueryName];

                    // Supplies the "project" value the stored query text may reference, so each
                    // project's query runs against that project.
                    System.Collections.IDictionary context = new Dictionary<string, string> { { "project", project } };

                    foreach (var foundWorkItem in workitemstore.Query(queryDefinition.QueryText, context))
                    {
                        Result.Add(foundWorkItem);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in any project discards the hits so far and returns this fixed text,
                // which is also the start of lastError.
                workitems = "Error retrieving work item list";
                lastError = workitems + " : " + ex.Message;
                return workitems;
            }

            return formatWorkItems(Result);
        }

        /// <summary>
        /// Retrieve delimited string array of workitem id;title; for filtered WI list
        /// </summary>
        /// <param name="Filter">extension to the WHERE clause for filterig work items</param>
        /// <returns></returns>
        public string GetWorkItems(string Filter)
        {
            // Closed items are always excluded and results are ordered by ID; the filter clauses
            // are added in between.
            string query = "Select ID, Title, System.TeamProject, System.AssignedTo, System.WorkItemType from WorkItem where not (State = 'Closed')";


            if (string.IsNullOrWhiteSpace(Filter) == false)
            {
                // Each comma-separated part becomes its own " and " clause, so
                // "State='Active',System.AssignedTo=@me" gives "... where not (State = 'Closed')
                // and State='Active' and System.AssignedTo=@me Order by ID"; a clause must
                // therefore not itself contain a comma.
                string[] keyStrings = Filter.Split(',');

                foreach (string key in keyStrings)
                {
                    query = query + " and " + key;
                }
            }

            query = query + " Order by ID";
            Type workItemStoreType = teamFoundationWorkItemTrackingAssembly.GetType("Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemStore");

 
            // Calls the Query(string) overload through reflection; exceptions here are not caught
            // and reach the caller, wrapped by Invoke.
            MethodInfo Method = workItemStoreType.GetMethod("Query", new Type[]{typeof(String)});
            object[] args = {query};
            System.Collections.IEnumerable Result = (System.Collections.IEnumerable)Method.Invoke(workItemStore, args);

            return formatWorkItems(Result);
        }

        /// <summary>
        /// Delimited string of "ID\tTitle\tTeamProject\tWorkItemType\tState\tAssignedTo" for each work item of a query result
        /// </summary>
        /// <param name="Result">work items</param>
        /// <returns></returns>
        private string formatWorkItems(System.Collections.IEnumerable Result)
        {
            string workitems = "";

            // CoreField is an enum in the runtime-loaded assembly; each field is parsed by name
            // and used as the key into wi.Fields.
            Type coreType = teamFoundationWorkItemTrackingAssembly.GetType("Microsoft.TeamFoundation.WorkItemTracking.Client.CoreField");

            dynamic id = Enum.Parse(coreType,"Id");
            dynamic title = Enum.Parse(coreType,"Title");
            dynamic teamProject = Enum.Parse(coreType,"TeamProject");
            dynamic workItemType = Enum.Parse(coreType,"WorkItemType");
            dynamic status = Enum.Parse(coreType,"State");
            dynamic assignedTo = Enum.Parse(coreType,"AssignedTo");

            try
            {
                // Produces "\"5\tFix login\tProj\tBug\tActive\tOwner\",\"6\t...\"": each item
                // quoted, its six fields tab-separated, items comma-separated; an empty result
                // gives "".
                foreach (var foundWorkItem in Result)
                {
                    if (workitems.Length != 0)
                    {
                        workitems += ",";
                    }

                    dynamic wi = foundWorkItem;

 
                    workitems += "\"" + wi.Fields[id].Value + "\t" + wi.Fields[title].Value + "\t" + wi.Fields[teamProject].Value 
                        + "\t" + wi.Fields[workItemType ].Value + "\t" + wi.Fields[status].Value + "\t" + wi.Fields[assignedTo].Value + "\"";

                }

                return workitems;
            }

            catch (Exception ex)
            {
                // A failure on any item drops everything built so far and returns the same fixed
                // error text as the stored-query overload.
                workitems = "Error retrieving work item list";
                lastError = workitems + " : " + ex.Message;
                return workitems;
            }
        }

        /// <summary>
        /// Retrieve delimited string array of workitem id;title; for team Project
        /// </summary>
        /// <param name="TeamProject">team project name, empty or * for all projects</param>
        /// <param name="AllUsers">false to restrict to work items assigned to the current user</param>
        /// <returns></returns>
        public string GetWorkItems( string TeamProject, Boolean AllUsers)
        {
            string Filter = "";

            // Empty or "*" means no project restriction; otherwise single quotes are doubled for
            // the query string, so "Dev'Ops" becomes "(System.TeamProject='Dev''Ops')".
            if (TeamProject.Length != 0 && TeamProject != "*")
            {
                Filter = "(System.TeamProject='" + TeamProject.Replace("'", "''") + "')";

            }
            // Restricts to the caller's own items through the @me macro, joined to a project
            // clause with " and "; with all projects and AllUsers true the filter stays empty.
            if (AllUsers == false)
            {
                if (Filter.Length > 0) Filter += " and ";

                Filter += "(System.AssignedTo=@me)";
 
            }

            // The Filter has no comma of its own, so the overload below keeps it as one clause,
            // though a comma in the project name would split it.
            return GetWorkItems(Filter);
        }

        /// <summary>
        /// Return lastError
        /// </summary>
        /// <returns></returns>
        public string LastError()
        {
            return this.lastError;
        }

        /// <summary>
        /// return connection URI
        /// </summary>
        /// <returns></returns>
        public string ConnectionURI()
        {
            return this.connectionURI;
        }

        /// <summary>
        /// Intialize the connection URI
        /// </summary>
        /// <param name="URI"></param>
        /// <returns></returns>
        public int InitializeURI(string URI)
        {
            // Order matters: ValidateInstall sets the version that loadAssembly formats into each
            // name, the assemblies must load before any instance is made, and tfs must exist
            // before the store and version control server, which both check it.
            this.lastError = "";

            bool valid = false;

            try
            {
                ValidateInstall();

                valid = teamFoundationInstallPath != null && teamFoundationVersion != null;

                if( valid)
                {
                    valid = loadTFSAssemblies();
                }
                if (valid)
                {
                    // An invalid URI string makes the Uri constructor throw, which the catch below
                    // records and turns into -1.
                    tfsConnectionURI = new Uri(URI);
                   
                    tfs = InstanceOfTfsTeamProjectCollection();
                    workItemStore = InstanceOfWorkItemStore();
                    versionControlServer = InstanceOfVersionControlServer();

               
                    // The connection counts as valid only when all four objects exist; on success
                    // the method returns 1 and records the URI, otherwise it returns -1.
                    valid = tfsConnectionURI != null && tfs != null && workItemStore != null && versionControlServer != null;
                }

            }
            catch (Exception ex)
            {
               this.lastError = ex.Message;
               valid = false;
            }

            if (valid)
            {
                this.connectionURI = URI;
                this.urlInitialized = true;
                return 1;
            }

            if(this.lastError.Length != 0)
            { 
                this.lastError += " : ";
            }

            // Adds the failure text onto whatever messages were already gathered during this call.
            this.lastError = this.lastError + "Failed to intiatialize Team Foundation Server URL in TFSWorkItemLin.dll : " + this.lastError;

            return -1;
        }

        /// <summary>
        /// Create a new work item
        /// </summary>
        /// <returns></returns>
        public int NewWorkItem()
        {
            try
            {
                dynamic store = workItemStore;

                // Uses the first project and its first work item type; an empty collection or any
                // other failure lands in the catch and returns -1.
                dynamic workItemType = store.Projects[0].WorkItemTypes[0];

                Type workItemClass = this.teamFoundationWorkItemTrackingAssembly.GetType("Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItem");

                dynamic wi = Activator.CreateInstance(workItemClass, new object[] { workItemType });

                wi.Title = "New Work Item";

                // Saving assigns the server id that is returned; before InitializeURI the store is
                // null and the call fails into the catch.
                wi.Save();

                return wi.Id;
            }
            catch (Exception ex)
            {
                this.lastError = "Error creating work item in TFSWorkitemLink.dll : " + ex.Message;
                return -1;
            }
        }


        /// <summary>
        /// Unlink a work item
        /// </summary>
        /// <param name="WorkItemID"></param>
        /// <param name="ChangeSetID"></param>
        /// <returns></returns>
        public int UnLinkWorkItemFromChangeset(int WorkItemID, int ChangeSetID)
        {
            try
            {
                dynamic store = workItemStore;

                dynamic wi = store.GetWorkItem(WorkItemID);

                if (wi != null)
                {
                    dynamic vcServer = versionControlServer;

                    dynamic changeset = vcServer.GetChangeset(ChangeSetID, true, true);

                    if (changeset != null)
                    {
                        Type eLinkType = this.teamFoundationWorkItemTrackingAssembly.GetType("Microsoft.TeamFoundation.WorkItemTracking.Client.ExternalLink");

                        dynamic links = wi.Links;

                        // Looks for an ExternalLink whose artifact URI string equals the
                        // changeset's absolute artifact URI; returning right after Remove means
                        // the loop never continues over the changed collection.
                        foreach (dynamic l in links)
                        {
                            if (eLinkType.IsInstanceOfType(l) && l.LinkedArtifactUri == changeset.ArtifactUri.AbsoluteUri)
                            {
                                links.Remove(l);

                                wi.History = "Automatically disassociated from changeset " + ChangeSetID;

                                wi.Save();

                                return 1;
                            }
                        }

                        // When no matching link exists, returns the work item id rather than -1,
                        // the same code LinkWorkItemToChangeset uses for an existing link.
                        this.lastError = "Changeset " + ChangeSetID + " is not associated with WorkItem " + WorkItemID;
                        return WorkItemID;
                    }
                    else
                    {
                        this.lastError = "ChangeSet " + ChangeSetID + " does not exist.";
                        return -1;
                    }
                }
                else
                {
                    this.lastError = "WorkItem " + WorkItemID + " does not exist.";
                    return -1;
                }
            }
            catch (Exception ex)
            {
                // The exception message is joined into the format string before formatting, so
                // braces in that message would be read as format placeholders.
                this.lastError = string.Format("Error unlinking Work Item Id: {0} from Changeset Id: {1} in TFSWorkitemLink.dll : " + ex.Message, WorkItemID, ChangeSetID);
                return -1;
            }
        }

    }
}
