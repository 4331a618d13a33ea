/*
 * Builds the parameter screens from a tab layout and a flat set of parameter descriptions, and
 * converts stored parameter values between firmware versions. Assigning ParameterDescriptions
 * walks Layout, creating or reusing the nested ParameterGroups and refilling each group's three
 * lists, the static and logger lists, the fault list and the hidden list.
 * GetAllParameterDescriptions reads those lists back, so version queries and upgrade paths see
 * only what the last assignment placed. Upgrade picks one conversion script per firmware step and
 * runs them on a shared UpgradeEngine. The static EngineScriptDone handler then passes the
 * resulting value to the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using SoldaLin;
using PythonEngine;
using ParameterDescription = SoldaLin.ParameterDescription;

namespace BACDoor
{
    public class ParameterModel
    {
        #region Fields

        /// <summary>
        /// Created by the first Upgrade call that has scripts to run, then reused; it carries the
        /// callback and address that EngineScriptDone reads back.
        /// </summary>
        private UpgradeEngine engine;

        #endregion

        #region Methods

        /// <summary>
        /// Rebuilds list for one layout list: Items are sorted by OrderBy, then NormalizeOrder
        /// writes consecutive positions starting at 0 back into them, so orders 5, 2, 9 become 0,
        /// 1, 2 in that sorted order. Each item then takes the first description with the same
        /// address. Items with no match are skipped, and nothing is added when
        /// parameterDescriptions is null.
        /// </summary>
        private void FillFromLayout(IEnumerable<ParameterDescription> parameterDescriptions, Action<ScreenGroupItem, int> NormalizeOrder, Func<ScreenGroupItem, int> OrderBy, List<ScreenGroupItem> Items, ICollection<Parameter> list)
        {
            list.Clear();

            var total = 0;

            // ToList fixes the sort before the orders are rewritten, so renumbering cannot change
            // the sequence being numbered.
            var sorted = Items.OrderBy(OrderBy).ToList();
            sorted.ForEach(g => NormalizeOrder(g, total++));

            foreach (var item in sorted)
            {
                if (parameterDescriptions != null)
                {
                    ParameterDescription parameterDescription = null;
                    foreach (var description in parameterDescriptions)
                        if (description.Address == item.Address)
                        {
                            parameterDescription = description;
                            break;
                        }

                    if (parameterDescription == null)
                        continue;

                    // Each added parameter gets a new value holder built from the description's
                    // scale.
                    list.Add(new Parameter { Value = new ParameterValue(parameterDescription.Scale), Description = parameterDescription });
                }
                total++;
            }
        }

        public IEnumerable<double> GetParameterFirmwareVersions()
        {
            // The versions come from every description now held in the groups and the hidden list,
            // with duplicates removed.
            return GetAllParameterDescriptions().Select(g => g.FirmwareVersion).Distinct();
        }
        
        /// <summary>
        /// Returns one description per firmware version between the two versions for this address,
        /// taking the first one found for each version. For an upgrade from 1.0 to 3.0, with
        /// entries for 1.0, 2.0 and 3.0 in that order, the range (old, new] keeps 2.0 and 3.0,
        /// which are then reversed to 3.0, 2.0. A downgrade from 3.0 to 1.0 keeps [new, old),
        /// giving 1.0, 2.0 in the order found. Equal versions give an empty result.
        /// </summary>
        public IEnumerable<ParameterDescription> GetParameterUpgradePath(double oldVersion, double newVersion, int address)
        {
            var descriptions = GetAllParameterDescriptions();

            if (newVersion > oldVersion)
            {
                return
                    descriptions.Where(
                        g => g.Address == address && g.FirmwareVersion > oldVersion && g.FirmwareVersion <= newVersion)
                        .GroupBy(g => g.FirmwareVersion)
                        .Select(g => g.First()).Reverse();
            }

            return
                descriptions.Where(
                    g => g.Address == address && g.FirmwareVersion < oldVersion && g.FirmwareVersion >= newVersion)
                    .GroupBy(g => g.FirmwareVersion)
                    .Select(g => g.First());
        }

        private List<ParameterDescription> GetAllParameterDescriptions()
        {
            // Flattens the read-only, save and temporary descriptions of every inner group of
            // every outer group, then adds the hidden list. The static and logger lists are not
            // read, and an address can appear more than once.
            List<ParameterDescription> parameters = new List<ParameterDescription>();

            foreach (ParameterGroup parameterGroup in ParameterGroups.SelectMany(outerGroup => outerGroup))
            {
                parameterGroup.ReadOnlyParameters.Select(d => d.Description).ToList().ForEach(parameters.Add);
                parameterGroup.SaveParameters.Select(d => d.Description).ToList().ForEach(parameters.Add);
                parameterGroup.TemporaryParameters.Select(d => d.Description).ToList().ForEach(parameters.Add);
            }

            HiddenParameters.Select(d => d.Description).ToList().ForEach(parameters.Add);
            
            return parameters;
        }

        #endregion

        #region Properties

        public Layout Layout { get; set; }

        /// <summary>
        /// Reading gives one description per address, the first one GetAllParameterDescriptions
        /// meets. Writing rebuilds every screen list from Layout, so Layout must be set first,
        /// because its tabs decide where each description goes.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<ParameterDescription> ParameterDescriptions
        {
            get
            {
                return
                    GetAllParameterDescriptions().GroupBy(p => p.Address).Select(g => g.First()).ToList();
            }
            set
            {
                FaultParameters.Clear();
                HiddenParameters.Clear();
                // Fault parameters are all descriptions flagged as fault indicators, whether or
                // not they are placed on a tab.
                foreach (var fault in value.Where(g => g.FaultIndicator).Where(fault => fault != null))
                {
                    FaultParameters.Add(new Parameter
                        {
                            Description = fault,
                            Value = new ParameterValue(fault.Scale)
                        });
                }

                var outerIndex = 0;

                // Outer groups are matched to tabs by position: an existing group at that index is
                // reused and renamed, and a missing one is appended. A null or empty tab name
                // shows as Unnamed.
                foreach (OuterTab outerTab in Layout.OuterTabs)
                {
                    if (ParameterGroups.Count <= outerIndex)
                    {
                        ParameterGroups.Add(new NamedObservableCollection<ParameterGroup>());
                    }

                    ParameterGroups[outerIndex].Name = string.IsNullOrEmpty(outerTab.Name) ? "Unnamed" : outerTab.Name;
                    // Taken off first, so a reused group keeps one handler per tab.
                    ParameterGroups[outerIndex].NameChanged -= outerTab.ChangeTabNameHandler;
                    ParameterGroups[outerIndex].NameChanged += outerTab.ChangeTabNameHandler;
                    var innerIndex = 0;

                    foreach (InnerTab innerTab in outerTab.NestedTabs)
                    {
                        // Inner groups are matched by position in the same way. Only a newly
                        // created group takes its row and column sizes from the tab, and any size
                        // that is not positive becomes 1 star: a Row1Height of 0 gives 1*, and 2
                        // gives 2*.
                        if (ParameterGroups[outerIndex].Count <= innerIndex)
                        {
                            ParameterGroups[outerIndex].Add(new ParameterGroup
                            {
                                GroupName = innerTab.GroupName,
                                GUID = innerTab.GUID,
                                ReadOnlyParameters = new ObservableCollection<Parameter>(),
                                SaveParameters = new ObservableCollection<Parameter>(),
                                TemporaryParameters = new ObservableCollection<Parameter>(),
                                Row1Height = innerTab.Row1Height > 0 ? new System.Windows.GridLength(innerTab.Row1Height, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(1, System.Windows.GridUnitType.Star),
                                Row2Height = innerTab.Row2Height > 0 ? new System.Windows.GridLength(innerTab.Row2Height, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(1, System.Windows.GridUnitType.Star),
                                Column1Width = innerTab.Column1Width > 0 ? new System.Windows.GridLength(innerTab.Column1Width, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(1, System.Windows.GridUnitType.Star),
                                Column2Width = innerTab.Column2Width > 0 ? new System.Windows.GridLength(innerTab.Column2Width, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
                            });

                            // The ratio handler is attached only when the group is created, so a
                            // reused group keeps the subscription it got at creation.
                            ParameterGroups[outerIndex].Last().PropertyChanged += innerTab.OnLayoutRatioChangedEventHandler;
                        }

                        var pg = ParameterGroups[outerIndex][innerIndex];
                        // Removed and then added, so a group reused across assignments has the
                        // name handler only once.
                        pg.PropertyChanged -= innerTab.GetNewGroupName;
                        pg.PropertyChanged += innerTab.GetNewGroupName;

                        // The three lists are refilled in full on each assignment, and each call
                        // renumbers the tab's item orders as a side effect.
                        FillFromLayout(value, (g, i) => g.Order = i, g => g.Order, innerTab.Write, pg.SaveParameters);
                        FillFromLayout(value, (g, i) => g.Order = i, g => g.Order, innerTab.ReadOnly, pg.ReadOnlyParameters);
                        FillFromLayout(value, (g, i) => g.Order = i, g => g.Order, innerTab.Temp, pg.TemporaryParameters);

                        innerIndex++;
                    }

                    outerIndex++;
                }

                // if static tab is empty just add empty ones so we can add paramters to it
                if (Layout.StaticTabs.Count < 1)
                {
                    Layout.StaticTabs.Add(new StaticTab());
                    Layout.StaticTabs[0].ReadOnly = new List<ScreenGroupItem>(); // have to instantiate seperately because were editing contents of list
                }

                // StaticTabs index 0 feeds the static read-only list and the GUID of
                // StaticParameters. Only its ReadOnly items are filled here; the static save and
                // write lists are not touched.
                FillFromLayout(value, (g, i) => g.Order = i, g => g.Order, Layout.StaticTabs[0].ReadOnly, StaticReadOnlyParameters);
                StaticParameters.GUID = Layout.StaticTabs[0].GUID;

                // if logger tab is empty just add empty ones so we can add paramters to it
                if (Layout.StaticTabs.Count < 2)
                {
                    Layout.StaticTabs.Add(new StaticTab());
                    Layout.StaticTabs[1].ReadOnly = new List<ScreenGroupItem>(); // have to instantiate seperately because were editing contents of list
                }

                // StaticTabs index 1 feeds the logger read-only list in the same way. An empty
                // layout gains both tabs, so this setter changes Layout itself.
                FillFromLayout(value, (g, i) => g.Order = i, g => g.Order, Layout.StaticTabs[1].ReadOnly, LoggerReadOnlyParameters);
                LoggerParameters.GUID = Layout.StaticTabs[1].GUID;

                // A description counts as hidden when no inner tab's ReadOnly list holds its
                // address. Write and Temp items and the static tabs are not checked, so a
                // parameter placed only there is added here as well.
                foreach (ParameterDescription description in value)
                {
                    if (
                        !Layout.OuterTabs.Exists(
                            g =>
                            g.NestedTabs.Exists(
                                h => h.ReadOnly.Exists(f => f.Address == description.Address)))) // its not on the screen
                    {
                        HiddenParameters.Add(new Parameter
                            {
                                Value = new ParameterValue(description.Scale),
                                Description = description
                            });
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// These parameters have no read-only place on a tab; GetAllParameterDescriptions includes
        /// them, so version queries and upgrades still find them.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<Parameter> HiddenParameters = new ObservableCollection<Parameter>();
        
        /// <summary>
        /// Outer tabs holding inner ParameterGroups, built by position in the ParameterDescriptions
        /// setter; SelectedItem on each level switches which member is visible.
        /// </summary>
        public readonly NamedObservableCollection<NamedObservableCollection<ParameterGroup>> ParameterGroups = new NamedObservableCollection<NamedObservableCollection<ParameterGroup>>();

        [XmlIgnore]
        public ObservableCollection<Parameter> StaticSaveParameters = new ObservableCollection<Parameter>();

        [XmlIgnore]
        public ObservableCollection<Parameter> StaticReadOnlyParameters = new ObservableCollection<Parameter>();

        [XmlIgnore]
        public ObservableCollection<Parameter> StaticWriteParameters = new ObservableCollection<Parameter>();

        [XmlIgnore]
        public ObservableCollection<Parameter> LoggerSaveParameters = new ObservableCollection<Parameter>(); // this is used for the logger UI

        [XmlIgnore]
        public ObservableCollection<Parameter> LoggerReadOnlyParameters = new ObservableCollection<Parameter>(); // this is used for the logger UI

        [XmlIgnore]
        public ObservableCollection<Parameter> LoggerWriteParameters = new ObservableCollection<Parameter>(); // this is used for the logger UI
        
        [XmlIgnore]
        public ObservableCollection<Parameter> FaultParameters = new ObservableCollection<Parameter>(); // this is used for the faults UI

        /// <summary>
        /// Starts with an empty layout, so ParameterDescriptions can be assigned before any layout
        /// is loaded.
        /// </summary>
        public ParameterModel()
        {
            Layout = new Layout { OuterTabs = new List<OuterTab>(), StaticTabs = new List<StaticTab>() };

            // The static and logger groups wrap the field collections directly, so filling
            // StaticReadOnlyParameters or LoggerReadOnlyParameters also updates these groups.
            StaticParameters = new ParameterGroup
                {
                    SaveParameters = StaticSaveParameters,
                    ReadOnlyParameters = StaticReadOnlyParameters,
                    TemporaryParameters = StaticWriteParameters
                };

            LoggerParameters = new ParameterGroup
                {
                    SaveParameters = LoggerSaveParameters,
                    ReadOnlyParameters = LoggerReadOnlyParameters,
                    TemporaryParameters = LoggerWriteParameters
                };

            // The handler is static and takes everything from the sending engine, so it does not
            // depend on which model subscribed. It is taken off first, so however many models are
            // made it stays subscribed once.
            PythonEngine.PythonEngine.AllScriptsDone -= EngineScriptDone;
            PythonEngine.PythonEngine.AllScriptsDone += EngineScriptDone;
        }

        public ParameterGroup StaticParameters { get; set; }
        public ParameterGroup LoggerParameters { get; set; }

        /// <summary>
        /// Converts a stored value from oldVersion to newVersion for one address and reports the
        /// result through postBack as (address, value). When there is no conversion step, as with
        /// equal versions, postBack runs at once with the value unchanged; otherwise
        /// EngineScriptDone calls it after the scripts finish.
        /// </summary>
        public void Upgrade(double oldVersion, double newVersion, short value, int address, Action<int, short> postBack)
        {
            var upgradeDescriptions = GetParameterUpgradePath(oldVersion, newVersion, address).ToList();

            if (upgradeDescriptions.Count() == 0)
            {
                postBack(address, value);
                return;
            }

            if (engine == null)
                engine = new UpgradeEngine();

            // The single engine stores the callback and address that EngineScriptDone reads back,
            // and the script variable value starts as the input.
            engine.Callback = postBack;
            engine.Address = address;
            engine.AddVariable("value", value);

            // Each step adds its Up script for an upgrade and its Down script otherwise, in the
            // order that GetParameterUpgradePath returns.
            var testScripts =
                upgradeDescriptions.Select(
                    p =>
                    new FileSystemScript
                        {
                            TestScript = newVersion > oldVersion ? p.Convert.Up : p.Convert.Down
                        });

            engine.RunScripts(testScripts);         
        }

        /// <summary>
        /// Reads the final "value" variable and posts it back. Other engines, such as a script run
        /// from the File menu, are ignored.
        /// </summary>
        private static void EngineScriptDone(object o)
        {
            var engine = o as UpgradeEngine;
            if (engine == null)
                return;

            // NaN is the fallback passed to GetVariable; when NaN comes back, no callback is made.
            var fVal = engine.GetVariable("value", double.NaN);
            if (!double.IsNaN(fVal)) 
            {
                var cb = engine.Callback;
                var address = engine.Address;

                // The cast drops the fraction toward zero: 12.7 becomes 12 and -3.9 becomes -3.
                cb(address, (short) fVal);
            }
        }

        
    }
}
