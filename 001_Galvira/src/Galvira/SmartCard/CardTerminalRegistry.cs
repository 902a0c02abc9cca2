using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using System.Xml;


namespace Galvira.SmartCard
{
    /// <summary>
    /// Holds registry entries for Card Terminals with assigned names, including a list of their configurations.
    /// </summary>
    /// <remarks>
    /// Because entries in the registry include a class name as well as an assembly name, card terminals may
    /// be created without prior knowledge of their number, type or name. Care must be taken to ensure that
    /// our assumptions about parameters in the terminal-configuration strings passed to class constructors
    /// are on target.
    /// </remarks>
    public sealed class CardTerminalRegistry
        : System.Collections.IEnumerable
    {
        /// <summary>
        /// Initializes a new instance of the <b>CardTerminalRegistry</b> class that maintains
        /// an XML file of terminal class configurations. 
        /// </summary>
        /// <param name="fLocalUser">
        /// Value for determining the default path for the registry file:
        /// <br/><b>True: </b> (default) Registry file is located in
        /// <i>[Application Data Folder]</i>, local to user's account.
        /// <br/><b>False: </b> Registry file is located in
        /// <i>[Application Data Folder]</i>, accessible to all users.
        /// </param>
        /// <remarks>
        /// A <b>CardTerminalRegistry</b> object interfaces to an XML file that maintains the class names
        /// and configuration strings of the card terminals known to the system, as well as assigns
        /// them a name (to make it simpler for applications to identify them).
        /// <para>
        /// You may update the registry by loading or saving to or from XML format.
        /// </para>
        /// <para>
        /// Note that name matching is <i>case-insensitive</i>.
        /// </para>
        /// </remarks>
        public CardTerminalRegistry
        (bool fLocalUser)
        {
            // Combine path to registry file.
            string appPath = System.Environment.GetFolderPath
                (fLocalUser
                    ? System.Environment.SpecialFolder.LocalApplicationData
                    : System.Environment.SpecialFolder.CommonApplicationData
            );
            // The folder sits under the chosen application data root. With the machine-wide root,
            // every user on the machine shares one registry file.
            string appFolder = "Galvira" + Path.DirectorySeparatorChar + "Smart Card";
            string configPath = Path.Combine(appPath, appFolder);
            try
            {
                LogHelper.WriteLine("==== Creating directory " + configPath + " to save config file");
                // CreateDirectory does nothing when the folder already exists, so this runs safely
                // on every construction.
                System.IO.Directory.CreateDirectory(configPath);
            }
            catch (System.Exception x)
            {
                LogHelper.WriteLine( x + " - Unable to create local config directory " + configPath);
                // A null path leaves the instance usable in memory only. SaveRegistry and both
                // auto-register methods skip writing when registryFile is null.
                registryFile= null;
                return;
            }


            // Set the registry file path.
            registryFile= Path.Combine(configPath, "SmartCard.registry");

            // Load the registry if it already exists.
           
                if (this.LoadRegistry() < 0)
                {
                    // A negative result includes the missing-file case (-1). Nothing is written
                    // here; the file first appears on the next SaveRegistry call.
                    LogHelper.WriteLine("------Creating a default registry file-------");
                  
                }
        }

        #region Properties

        /// <summary>
        /// Gets the file path of the registry XML file.
        /// </summary>
        /// <value>The file path of the registry XML file, or a <b>null</b> reference if
        /// no registry XML file is being used.</value>
        public string RegistryFilename
        {
            get
            {
                return registryFile;
            }
        }

        /// <summary>
        /// Gets the number of card terminal classes registered.
        /// </summary>
        public int Count
        {
            get
            {
                return terminalClasses.Count;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Loads a registry of card terminal classes from a registry XML file.
        /// </summary>
        /// <returns>
        /// A count of the number of terminal classes found in the registry file.
        /// <br/><b>Less than 0: </b> Error loading registry.
        /// </returns>
        [SecuritySafeCritical]
        public int LoadRegistry()
        {
            // The list is cleared first, so a failed or partial load never mixes with entries from
            // an earlier load.
            terminalClasses.Clear();

            // Check for permission to read the file.
            try
            {
                // Assert lets the read go ahead even when callers further up the stack lack file
                // permission, and it lasts until this method returns. A null registryFile raises
                // ArgumentNullException, which is an ArgumentException, so that case returns -3.
                new FileIOPermission(FileIOPermissionAccess.Read, this.registryFile).Assert();
            }
            catch (System.Security.SecurityException)
            {
                LogHelper.WriteLine("Failed to assert read permisions for registry file");
                return -2;
            }
            catch (System.ArgumentException)
            {
                LogHelper.WriteLine("Failed to obtain the path to registry file");
                return -3;
            }
            catch (Exception x)
            {
                LogHelper.WriteLine("Error: " + x.ToString());
                return -4;
            }

            XmlTextReader myReader = null;
            try
            {
                // Load values from XmlReader into Config table
                myReader = new System.Xml.XmlTextReader(this.registryFile);
                // With DTDs prohibited, a file containing a DOCTYPE raises XmlException, which is
                // handled below.
                myReader.DtdProcessing = DtdProcessing.Prohibit;
                myReader.WhitespaceHandling = WhitespaceHandling.None;

                // This skips the XML declaration. An empty root element, written as
                // <CardTerminalClasses/>, yields zero entries.
                myReader.MoveToContent();
                if (!myReader.IsEmptyElement)
                {
                    myReader.ReadStartElement("CardTerminalClasses");
                    // The loop ends when the reader reaches the closing root tag. Each entry must
                    // keep the saved element order: AssignedName, optional AssemblyName,
                    // ClassName, optional Enabled, optional SecurePin, optional Configuration. An
                    // element out of that order raises XmlException.
                    while(myReader.NodeType != XmlNodeType.EndElement) {

                        myReader.ReadStartElement("CardTerminalClass");

                        // Get the assigned name.
                        CardTerminalConfig ctc= new CardTerminalConfig(myReader.ReadElementString("AssignedName"));
         
                        // If an assembly name subelement exists
                        if (myReader.IsStartElement("AssemblyName"))
                            ctc.AssemblyName= myReader.ReadElementString();

                        // Get the class name.
                        string sClassName= myReader.ReadElementString("ClassName");
                        // Two underscore names are read back in hyphen form, for example "CT_COM"
                        // becomes "CT-COM". All other names, including "PC_SC", are kept as
                        // written.
                        switch(sClassName)
                        {
                            case "CT_COM":
                                ctc.ClassName= "CT-COM";
                                break;
                            case "CW8ADV_COM":
                                ctc.ClassName= "CW8ADV-COM";
                                break;
                            default:
                                ctc.ClassName= sClassName;
                                break;
                        }

                        // If an enabled subelement exists
                        if (myReader.IsStartElement("Enabled"))
                            ctc.Enabled= System.Xml.XmlConvert.ToBoolean(myReader.ReadElementString());

                        // If a secure pin subelement exists
                        if (myReader.IsStartElement("SecurePin"))
                            ctc.UseSecurePin= System.Xml.XmlConvert.ToBoolean(myReader.ReadElementString());

                        // If a configuration subelement exists
                        if (myReader.IsStartElement("Configuration"))
                            ctc.Config= myReader.ReadOuterXml();
                        // This closes the CardTerminalClass element. Any unknown child element
                        // left before it makes this call throw XmlException.
                        myReader.ReadEndElement();

                        // Entries are added as read, and duplicate assigned names in the file are
                        // not filtered out.
                        terminalClasses.Add(ctc);
                    }
                    // This consumes the closing root tag.
                    myReader.ReadEndElement();
                }
            }
            catch (FileNotFoundException)
            {
                LogHelper.WriteLine("Unable to locate registry file - returning invalid file error");
                return -1;
            }
            catch (XmlException)
            {
                 // Malformed XML is an error. Entries parsed before the fault stay in the list.
                 LogHelper.WriteLine(" class registry XML file not formatted correctly \n");
                 return -5;
            }
            finally
            {
                // The reader is closed on every path, including the early return of -1.
                if (myReader != null)
                {
                    myReader.Close();
                    myReader= null;
                }
            }
            // A well-formed file with an empty root returns 0, which is distinct from the negative
            // error codes.
            return terminalClasses.Count;
        }

        /// <summary>
        /// Saves a registry of card terminal classes to a registry XML file.
        /// </summary>
        /// <remarks>
        /// The XML format of the registry file is as follows:
        /// <code>
        ///     &lt;CardTerminalClasses&gt;
        ///         &lt;CardTerminalClass&gt;
        ///             &lt;AssignedName&gt; AssignedName &lt;/AssignedName&gt;
        ///             &lt;AssemblyName&gt; AssemblyName &lt;/AssemblyName&gt;
        ///             &lt;ClassName&gt; ClassName &lt;/ClassName&gt;
        ///             &lt;Enabled&gt; value &lt;/Enabled&gt;
        ///             &lt;SecurePin&gt; value &lt;/SecurePin&gt;
        ///             <i>[ Configuration XML outer element ]</i>
        ///         &lt;/CardTerminalClass&gt;
        ///     &lt;/CardTerminalClasses&gt;
        /// </code>
        /// </remarks>
        [SecuritySafeCritical]
        public void SaveRegistry()
        {
            // The "...entering" and "...exiting" markers drive indentation in LogHelper.WriteLine.
            LogHelper.WriteLine(MethodBase.GetCurrentMethod().Name + "...entering");

             // Save the registry 
            if (this.registryFile != null)
            {
                // Assert permission to access the file.
                new FileIOPermission(FileIOPermissionAccess.AllAccess, this.registryFile).Assert();

                // A null encoding makes the writer use UTF-8. Any existing file is overwritten in
                // full.
                XmlTextWriter myWriter= new XmlTextWriter(this.registryFile, null);
                try
                {
                    // This writes standalone="yes" in the XML declaration.
                    myWriter.WriteStartDocument(true);
                    myWriter.WriteStartElement("CardTerminalClasses");
                    // Entries are written in list order, so LoadRegistry restores the same order.
                    foreach (CardTerminalConfig ctc in terminalClasses)
                    {
                        myWriter.WriteStartElement("CardTerminalClass");
                        myWriter.WriteElementString("AssignedName", ctc.AssignedName);
                        // AssemblyName is omitted when null, matching its optional read in
                        // LoadRegistry.
                        if (ctc.AssemblyName != null)
                            myWriter.WriteElementString("AssemblyName", ctc.AssemblyName);
                        myWriter.WriteElementString("ClassName", ctc.ClassName);
                        myWriter.WriteElementString("Enabled", System.Xml.XmlConvert.ToString(ctc.Enabled));
                        // Enabled and SecurePin are always written, even though LoadRegistry treats
                        // both as optional.
                        myWriter.WriteElementString("SecurePin", System.Xml.XmlConvert.ToString(ctc.UseSecurePin));
                        // Config is written raw with no escaping. It must be a complete Configuration
                        // element, or the next LoadRegistry stops at it.
                        if (ctc.Config != null)
                            myWriter.WriteRaw(ctc.Config);
                        myWriter.WriteEndElement();
                    }
                    myWriter.WriteEndElement();
                    myWriter.WriteEndDocument();
                }
                finally
                {
                    // Closed on every path, so a failed write does not keep the file open.
                    myWriter.Close();
                }
            }

            else
            {
                LogHelper.WriteLine("HEY!!! Registry file not found...cannot save");
            }
            LogHelper.WriteLine(MethodBase.GetCurrentMethod().Name + "...exiting");
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns> An <b>IEnumerator</b> interface for the collection.</returns>
        public System.Collections.IEnumerator GetEnumerator()
        {
            // This enumerates the live list, so a Register or Revoke during enumeration
            // invalidates the enumerator.
            return terminalClasses.GetEnumerator();
        }

        /// <summary>
        /// Registers a card terminal class in the registry.
        /// </summary>
        /// <param name="aCtConfig">The <see cref="CardTerminalConfig"/> object that describes the CardTerminal.</param>
        /// <remarks>
        /// The card terminal is entered and its description is added to the XML file.
        /// </remarks>
        public void Register (CardTerminalConfig aCtConfig)
        {
            LogHelper.WriteLine(MethodBase.GetCurrentMethod().Name +"...entering");
            // A null config is rejected before any list or file work.
            if (aCtConfig == null)
                throw new ArgumentNullException();

            // Contains uses CardTerminalConfig equality. The name-only lookups below build a
            // config from just a name, so equality must key on the assigned name.
            if (terminalClasses.Contains(aCtConfig))
            {
                LogHelper.WriteLine("Entry " + aCtConfig.AssignedName + " already in registry" );
            }
            else
            {
                // Every new entry rewrites the whole file immediately.
                terminalClasses.Add(aCtConfig);
                this.SaveRegistry();
            }

            LogHelper.WriteLine(MethodBase.GetCurrentMethod().Name +"...exiting");

        }

        /// <summary>
        /// Unregisters a card terminal class from the registry.
        /// </summary>
        /// <param name="aCtConfig">The <see cref="CardTerminalConfig"/> object to unregister.</param>
        /// <remarks>
        /// The card terminal is removed and its description is updated in the XML file.
        /// </remarks>
        public void Revoke (CardTerminalConfig aCtConfig)
        {
            LogHelper.WriteLine(MethodBase.GetCurrentMethod().Name + "...entering");
            if (aCtConfig == null)
                throw new ArgumentNullException();

            // Removing an entry that is not present changes nothing, but the file is still
            // rewritten.
            terminalClasses.Remove(aCtConfig);
           
            this.SaveRegistry();
            LogHelper.WriteLine(MethodBase.GetCurrentMethod().Name + "...exiting");
        }

        /// <summary>
        /// Unregisters a card terminal class from the registry.
        /// </summary>
        /// <param name="sAssignedName">The assigned name of the terminal to unregister.
        /// </param>
        /// <remarks>
        /// The card terminal is removed and its description is updated in the XML file.
        /// </remarks>
        public void Revoke (string sAssignedName)
        {
            // A temporary config carrying only the name serves as the search key.
            Revoke(new CardTerminalConfig(sAssignedName));
        }

        /// <summary>
        /// Determines if the card terminal is in the collection.
        /// </summary>
        /// <param name="aCtConfig">The <see cref="CardTerminalConfig"/> object to unregister.</param>
        /// <returns>True if the object is in the collection, otherwise False.</returns>
        public bool IsRegistered (CardTerminalConfig aCtConfig)
        {
            if (aCtConfig == null)
                throw new ArgumentNullException();

            return terminalClasses.Contains(aCtConfig);
        }

        /// <summary>
        /// Determines if the card terminal is in the collection.
        /// </summary>
        /// <param name="sAssignedName">The name to check, case-insensitive.</param>
        /// <returns>True if the object is in the collection, otherwise False.</returns>
        public bool IsRegistered (string sAssignedName)
        {
            // The name-only key works here for the same reason as in Revoke.
            return IsRegistered(new CardTerminalConfig(sAssignedName));
        }

        /// <summary>
        /// Searches the collection for a matching CardTerminalConfig object using case-insensitive matching.
        /// </summary>
        /// <param name="sAssignedName">The assigned name of the CardTerminalConfig to match.</param>
        /// <returns>The matching CardTerminalConfig object in the collection, if found,
        /// otherwise <b>null</b>.</returns>
        public CardTerminalConfig GetRegistered(string sAssignedName)
        {
            // This returns the stored instance rather than the key, so the caller gets the full
            // settings.
            int iHit= terminalClasses.IndexOf(new CardTerminalConfig(sAssignedName));
            if (iHit >= 0)
                return (CardTerminalConfig) terminalClasses[iHit];
            return null;
        }

        /// <summary>
        /// Adds missing PC/SC readers to the registry and removes readers no longer attached.
        /// </summary>
        /// <remarks>
        /// Uses the registration attributes that the reader is configured with at the time of
        /// the call. As the default registration when no registry file exists, all PC/SC readers
        /// are registered with attributes for exclusive access, plus PIN or biometric verification
        /// as available.
        /// <para>
        /// Once registration is complete, changes are saved to the registry file.
        /// </para>
        /// <para>
        /// This method may be called at any time to update the registry with the latest readers
        /// that Windows knows about.
        /// </para>
        /// </remarks>
        public void AutoRegisterPcSc()
        {
            // The file is always saved when something changed.
            AutoRegisterPcSc(true);
        }
        
        /// <summary>
        /// Adds missing PC/SC readers to the registry and removes readers no longer attached.
        /// </summary>
        /// <param name="updateRegistryFile">
        /// Specify <B>true</b> to save changes to the XML file. If <b>false</b>,
        /// call the <b>SaveRegistry</b> method at the end to persist the changes.
        /// </param>
        /// <remarks>
        /// Uses the registration attributes that the reader is configured with at the time of
        /// the call. As the default registration when no registry file exists, all PC/SC readers
        /// are registered with attributes for exclusive access, plus PIN or biometric verification
        /// as available.
        /// <para>
        /// This method may be called at any time to update the registry with the latest readers
        /// that Windows knows about.
        /// </para>
        /// </remarks>
        public void AutoRegisterPcSc(bool updateRegistryFile)
        {
            LogHelper.WriteLine(MethodBase.GetCurrentMethod().Name + "...entering");
            System.Collections.Specialized.StringCollection readers= new System.Collections.Specialized.StringCollection();
            bool bDirty= false;

            // If the context cannot be established, no reader list is known, and the registry stays
            // as it is.
            using (PcSc.SCardResourceManager rm= new PcSc.SCardResourceManager())
            {
                // The context uses user scope, so only readers visible to this user are listed.
                if (rm.EstablishContext(PcSc.SCardContextScope.User))
                    rm.ListReaders(readers);
                else
                    return;
            }

            foreach (string rdr in readers)
            {
                // Readers that are already registered keep their stored settings. Only new names
                // get defaults.
                if (!IsRegistered(rdr))
                {
                    LogHelper.WriteLine("Adding reader " + rdr + " to registry");
                    CardTerminalConfig ctConfig= new CardTerminalConfig(rdr);
                    CardPcScConfig vendorConfig= new CardPcScConfig(rdr);
                    // Stored as the PC/SC driver class, so Create can make it and Type reads PCSC.
                    ctConfig.ClassName= CardTerminalConfig.PCSCCARDTERMINALCLASSNAME;
                    // The default vendor configuration is stored as XML and written back raw by
                    // SaveRegistry.
                    ctConfig.Config= vendorConfig.Save();
                    terminalClasses.Add(ctConfig);
                    bDirty= true;
                }
            }

            // Go in REVERSE order here so that when we remove items
            // we don't mess up iterating through the list.
            for (int i= terminalClasses.Count-1; i>= 0; --i)
            {
                // Only PCSC and MCARD entries are checked. Other terminal types are never removed
                // here.
                CardTerminalConfig ctConfig= (CardTerminalConfig) terminalClasses[i];
                if (   (ctConfig.Type == CardTerminalType.PCSC)
                    || (ctConfig.Type == CardTerminalType.MCARD)   )
                {
                    // StringCollection.Contains uses case-sensitive string equality, so the
                    // assigned name must match the reader name exactly.
                    if (!readers.Contains(ctConfig.AssignedName))
                    {
                        terminalClasses.RemoveAt(i);
                        bDirty= true;
                    }
                }
            }

            // The file is saved only when something changed and a path exists. When
            // updateRegistryFile is false, the caller must call SaveRegistry.
            if (bDirty)
            {
                if (registryFile != null)
                {
                    if (updateRegistryFile)
                        SaveRegistry();
                }
            }
            LogHelper.WriteLine(MethodBase.GetCurrentMethod().Name + "...exiting");
        }

        /// <summary>
        /// Removes PC/SC readers no longer attached to the system from the registry.
        /// </summary>
        /// <param name="updateRegistryFile">
        /// Specify <B>true</b> to save changes to the XML file. If <b>false</b>,
        /// call the <b>SaveRegistry</b> method at the end to persist the changes.
        /// </param>
        public void RemoveDeadPcscEntries(bool updateRegistryFile)
        {
            LogHelper.WriteLine(MethodBase.GetCurrentMethod().Name + "...entering");
            System.Collections.Specialized.StringCollection readers= new System.Collections.Specialized.StringCollection();
            bool bDirty= false;

            // An empty reader list removes all PCSC and MCARD entries; without a context the
            // registry stays as it is, just as in AutoRegisterPcSc.
            using (PcSc.SCardResourceManager rm= new PcSc.SCardResourceManager())
            {
                if (rm.EstablishContext(PcSc.SCardContextScope.User))
                    rm.ListReaders(readers);
                else
                    return;
            }

            // The loop runs in reverse so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i= terminalClasses.Count-1; i>= 0; --i)
            {
                CardTerminalConfig ctConfig= (CardTerminalConfig) terminalClasses[i];
                if (   (ctConfig.Type == CardTerminalType.PCSC)
                    || (ctConfig.Type == CardTerminalType.MCARD)   )
                {
                    if (!readers.Contains(ctConfig.AssignedName))
                    {
                        LogHelper.WriteLine("AutoConfig: removing PC/SC reader " + ctConfig.AssignedName + " from registry");
                        terminalClasses.RemoveAt(i);
                        bDirty= true;
                    }
                }
            }

            if (bDirty)
            {
                if (registryFile != null)
                {
                    if (updateRegistryFile)
                        SaveRegistry();
                }
            }
            LogHelper.WriteLine(MethodBase.GetCurrentMethod().Name + "...exiting");
        }
        #endregion

#region members
/// <summary>
/// This is null when the configuration directory could not be created.
/// </summary>
private string registryFile;
/// <summary>
/// The list holds CardTerminalConfig objects in file order, with newly found readers appended.
/// </summary>
private System.Collections.ArrayList terminalClasses= new System.Collections.ArrayList();
#endregion
    }
}
