/*
 * Loads and saves two XML files next to the executing assembly. One is an object dictionary
 * holding external commands and parameter descriptions; the other is a presentation layout holding
 * outer and static tab layouts. The constructor first moves a legacy ApplicationConfiguration.xml
 * onto the dictionary path, then deserializes both files. It falls back to empty objects, writing
 * defaults when the dictionary file is new or the layout fails to read. Getters return stored
 * lists or empty ones, so callers need no null checks, and each save rewrites its whole file. File
 * names come from the LayoutPath and ObjectDictionaryPath app settings, with built-in defaults.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace BACDoor {
    public class XmlApplicationConfiguration : IApplicationConfiguration {

        public class InternalAppEntity {
            public List<BindableString> ExternalCommands;
            public List<SoldaLin.ParameterDescription> Parameters;
        }

        /// <summary>
        ///     This class is serialized on disk.  It only contains presentation layout data
        /// </summary>
        public class PresentationState {
            /// <summary>
            /// Contains layout information for outer tabs.
            /// </summary>
            public List<OuterTab> TabLayouts {
                get;
                set;
            }

            /// <summary>
            /// Contains layout information for static tabs.
            /// </summary>
            public List<StaticTab> StaticLayouts {
                get;
                set;
            }
        }

        private readonly PresentationState _presentationState;
        public readonly InternalAppEntity Entity;

        /// <summary>
        /// A list is null when the layout file lacks that element or a fresh PresentationState was
        /// created; an empty list is returned in its place.
        /// </summary>
        public List<StaticTab> GetStaticTabsFromConfiguration() {
            return _presentationState.StaticLayouts ?? new List<StaticTab>();
        }
        public List<OuterTab> GetTabsFromConfiguration() {
            return _presentationState.TabLayouts ?? new List<OuterTab>();
        }

        /// <summary>
        /// The leading backslash is needed because the name is appended straight to the assembly
        /// directory, which Path.GetDirectoryName returns without a trailing separator.
        /// </summary>
        private string layoutFilePath {
            get {
                var layoutFile = ConfigurationManager.AppSettings["LayoutPath"];
                if (string.IsNullOrEmpty(layoutFile)) {
                    layoutFile = "ApplicationLayout.xml";
                }
                return "\\" + layoutFile;
            }
        }
        private string dictionaryFilePath {
            get {
                var dictionaryFile = ConfigurationManager.AppSettings["ObjectDictionaryPath"];
                if (string.IsNullOrEmpty(dictionaryFile)) {
                    dictionaryFile = "SoldaLin.xml";
                }
                return "\\" + dictionaryFile;
            }
        }
        public XmlApplicationConfiguration() {
            var serializer = new XmlSerializer(typeof(InternalAppEntity));
            // File.Copy overwrites any existing dictionary, so a legacy file always replaces the
            // current one. If the delete then fails, the error is logged and the legacy file is
            // copied over again on the next start.
            var OldFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ApplicationConfiguration.xml";
            var NewFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + dictionaryFilePath;
            if (File.Exists(OldFilePath)) {
                try {
                    File.Copy(OldFilePath, NewFilePath, true);
                    File.Delete(OldFilePath);
                } catch (Exception er) {
                    LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).ErrorFormat("Error occurred trying to rename old dictionary to new dictionary: {0}", er);
                }
            }

            // OpenOrCreate makes an empty file when none exists, so deserializing fails and the
            // catch writes a fresh default dictionary. A file that has content but does not read
            // is kept as it is, so its parameters are not lost.
            var readstream = new FileStream(NewFilePath, FileMode.OpenOrCreate);
            try {
                Entity = (InternalAppEntity)serializer.Deserialize(readstream);
                readstream.Close();
            } catch (Exception e) {
                // Length is read before Close because a closed FileStream throws when asked for
                // it. Zero means OpenOrCreate has just created the file.
                var isNew = readstream.Length == 0;
                readstream.Close();
                // The in-memory dictionary is empty in both cases, so an unreadable file loads no
                // parameters or commands for this run.
                Entity = new InternalAppEntity();
                if (isNew)
                    saveEntity();
                else
                    LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).ErrorFormat("The dictionary {0} could not be read and is left as it is: {1}", NewFilePath, e);
            }
            // layout
            serializer = new XmlSerializer(typeof(PresentationState));
            readstream = new FileStream(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + layoutFilePath, FileMode.OpenOrCreate);
            try {
                _presentationState = (PresentationState)serializer.Deserialize(readstream);
                readstream.Close();
            } catch {
                // Unlike the dictionary, any layout that fails to read, empty or not, is
                // overwritten with empty tab lists by SaveScreenLayout.
                _presentationState = new PresentationState();
                readstream.Close();
                SaveScreenLayout(new Layout() { OuterTabs = new List<OuterTab>(), StaticTabs = new List<StaticTab>() });
            }
        }
        

        /// <summary>
        /// Overwrites the dictionary file with Entity. When opening or serializing fails, it logs
        /// the error and returns false. The writer is closed in either case.
        /// </summary>
        private bool saveEntity() {
            TextWriter writer = null;

            var serializer = new XmlSerializer(typeof(InternalAppEntity));
            try {
                writer = new StreamWriter(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + dictionaryFilePath, false);
                serializer.Serialize(writer, Entity);
                return true;
            } catch (Exception e) {
                // Save errors are logged and reported by the result.
                LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error(e.ToString());
                return false;
            } finally {
                writer?.Close();
            }
        }

        public List<BindableString> GetExternalCommands() {
            // Always returns at least four entries. A missing list becomes four empty commands,
            // and a shorter stored list is padded; two stored commands, for example, gain two
            // blanks. Padding changes Entity.ExternalCommands itself, since that list is returned
            // by reference.
            var commands = Entity.ExternalCommands ?? new List<BindableString>() { new BindableString(), new BindableString(), new BindableString(), new BindableString() };
            while (commands.Count < 4) {
                commands.Add(new BindableString());
            }
            return commands;
        }

        /// <summary>
        /// Both OuterTabs and StaticTabs must be non-null, or ToList throws. Copying the lists
        /// means adding or removing tabs in the caller's Layout later does not alter the saved
        /// state. Write errors are logged and not reported to the caller.
        /// </summary>
        public void SaveScreenLayout(Layout ttabs) {
            _presentationState.TabLayouts = ttabs.OuterTabs.ToList();
            _presentationState.StaticLayouts = ttabs.StaticTabs.ToList();

            TextWriter writer = null;
            var serializer = new XmlSerializer(typeof(PresentationState));
            try {
                writer = new StreamWriter(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + layoutFilePath, false);
                serializer.Serialize(writer, _presentationState);
            } catch (Exception e) {
                LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error(e.ToString());
            } finally {
                writer?.Close();
            }
        }

        /// <summary>
        /// Throws IOException when the save fails, but Entity.Parameters keeps the new list even
        /// then, so later reads return the unsaved parameters.
        /// </summary>
        public void SaveParametersToConfiguration(List<SoldaLin.ParameterDescription> p) {
            Entity.Parameters = p;
            if (!saveEntity())
                throw new IOException("The dictionary could not be saved");
        }

        public List<SoldaLin.ParameterDescription> GetParametersFromConfiguration() {
            return Entity.Parameters ?? new List<SoldaLin.ParameterDescription>();
        }
    }
}
