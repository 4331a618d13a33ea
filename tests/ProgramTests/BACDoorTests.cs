using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using BACDoor;
using BACDoor.Datalogging;
using Peak.Can.Basic;
using SoldaLin;
using Xunit;
using Protocol = BACDoor.CommunicationSingleton.CommunicationProtocolEnum;

namespace ProgramTests
{
    // One class: the links share CommunicationSingleton's static state and the one simulated bus.
    public class CommunicationLinkTests
    {
        /// <summary>
        /// The same id places the node on the simulated bus and is passed to Open.
        /// </summary>
        const uint NodeId = 5;

        public CommunicationLinkTests()
        {
            // A CANLib left by an earlier test releases the channel from its finalizer.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        static AbstractCommunicationSingleton OpenCanLink()
        {
            SimulatedBus.PlaceNode(NodeId, false);
            // Set before Object(), so that Object() gives the CAN link.
            CommunicationSingleton.CommunicationProtocol = Protocol.CAN;
            var link = CommunicationSingleton.Object();
            // Passes the port name, the bit rate and the node id, all as text.
            link.Open("CAN", "250", NodeId.ToString());
            return link;
        }

        static short ReadOne(AbstractCommunicationSingleton link, ushort address)
        {
            var value = new short[1];
            link.Read(address, 1, value);
            return value[0];
        }

        static int ActivityOfOneRead(AbstractCommunicationSingleton link)
        {
            // Received bytes only: the SYNC thread's frames are sent bytes and come at any time.
            var events = 0;
            // txByte false marks a received byte.
            EventHandler count = (s, e) => { if (!((CommunicationActivityEventArgs)e).txByte) events++; };
            AbstractCommunicationSingleton.CommunicationActivityEvent += count;
            ReadOne(link, 130);
            AbstractCommunicationSingleton.CommunicationActivityEvent -= count;
            return events;
        }

        static string ParameterFile(string body)
        {
            // GetTempFileName creates the file. Each test deletes it.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<ArrayOfSerializableParameter>" + body + "</ArrayOfSerializableParameter>");
            return path;
        }

        static Parameter NewParameter(int address, bool write)
        {
            // Value must be set, because the updater reads and writes Value.Value.
            return new Parameter { Description = new ParameterDescription { Address = address, Write = write }, Value = new ParameterValue() };
        }

        [Fact]
        public void CanLinkReadsWritesAndBlocksOnTheNode()
        {
            var link = OpenCanLink();
            try
            {
                Assert.True(link.IsOpen);
                // -7 checks that a negative short goes to the node and back intact.
                link.Write(130, 1, new short[] { -7 });
                Assert.Equal(-7, ReadOne(link, 130));

                var value = new short[] { 42 };
                link.WriteAndBlock(200, 1, value, 100);
                Assert.Equal(42, ReadOne(link, 200));

                // Closed and opened again, the link reports each byte once, as before.
                var activity = ActivityOfOneRead(link);
                link.Close();
                link.Open("CAN", "250", NodeId.ToString());
                // If reopening added a second event subscription, each byte would be counted twice
                // and the counts would differ.
                Assert.Equal(activity, ActivityOfOneRead(link));

                // With no node on the bus, a read throws CommunicationException.
                SimulatedBus.RemoveNode();
                Assert.Throws<CommunicationException>(() => ReadOne(link, 130));
            }
            finally
            {
                link.Close();
            }
        }

        [Fact]
        public void AnalysisModeReadsFromTheFileAndWritesChangeIt()
        {
            string path = ParameterFile(
                "<SerializableParameter><Address>5</Address><Value>8</Value></SerializableParameter>" +
                "<SerializableParameter><Address>3</Address><Value>-12</Value></SerializableParameter>");
            // Turning it off gives the configured link back; off while off changes nothing.
            CommunicationSingleton.CommunicationProtocol = Protocol.Mock;
            CommunicationSingleton.AnalysisMode = false;
            Assert.Equal(Protocol.Mock, CommunicationSingleton.CommunicationProtocol);
            // Turning analysis mode on and off must hand back Mock, the protocol configured
            // before.
            CommunicationSingleton.AnalysisMode = true;
            CommunicationSingleton.AnalysisMode = false;
            Assert.Equal(Protocol.Mock, CommunicationSingleton.CommunicationProtocol);

            CommunicationSingleton.AnalysisMode = true;
            var link = CommunicationSingleton.Object();
            // In analysis mode, Open takes the parameter file path. The other two arguments are
            // unused here.
            link.Open(path, null, null);

            Assert.Equal(-12, ReadOne(link, 3));
            link.Write(3, 1, new short[] { 9 });
            Assert.Equal(9, ReadOne(link, 3));
            var block = new short[] { 1, 1, 1 };
            link.Read(3, 3, block);
            // Address 3 holds the written 9, address 4 is absent from the file and reads 0, and
            // address 5 reads 8 from the file.
            Assert.Equal(new short[] { 9, 0, 8 }, block);
            File.Delete(path);
        }

        [Fact]
        public void MockLinkReadsItsPatternAndRaisesActivity()
        {
            CommunicationSingleton.CommunicationProtocol = Protocol.Mock;
            var link = CommunicationSingleton.Object();
            link.Open("COM1", "9600", "1");
            var activity = new List<CommunicationActivityEventArgs>();
            EventHandler record = (s, e) => activity.Add((CommunicationActivityEventArgs)e);
            AbstractCommunicationSingleton.CommunicationActivityEvent += record;
            try
            {
                var values = new short[2];
                link.Read(0, 2, values);
                // Every Mock register reads 0x55AA. The activity shows 0x55 received and 0xAA
                // sent.
                Assert.Equal(new short[] { 0x55AA, 0x55AA }, values);
                Assert.Contains(activity, a => !a.txByte && a.commByte == 0x55);
                Assert.Contains(activity, a => a.txByte && a.commByte == 0xAA);
            }
            finally
            {
                AbstractCommunicationSingleton.CommunicationActivityEvent -= record;
                link.Close();
            }
        }

        [Fact]
        public void ParameterUpdaterWritesWritableParametersReadsTheRestAndRefusesWhileClosed()
        {
            var link = OpenCanLink();
            var updater = new NetworkParameterValueUpdater();
            var writable = NewParameter(20, true);
            var readOnly = NewParameter(21, false);
            try
            {
                // The node holds 77 at address 21 before the update.
                link.Write(21, 1, new short[] { 77 });
                writable.Value.Value = 300;
                readOnly.Value.Value = 5;

                // Parameters marked writable are written to the node. The others are read back, so
                // readOnly's local 5 becomes 77.
                updater.Write(new ObservableCollection<Parameter> { writable, readOnly });

                Assert.Equal(300, ReadOne(link, 20));
                Assert.Equal(77, ReadOne(link, 21));
                Assert.Equal(77, readOnly.Value.Value);
            }
            finally
            {
                link.Close();
            }
            // Once the link is closed, Read throws.
            Assert.ThrowsAny<Exception>(() => updater.Read(new ObservableCollection<Parameter> { writable }));
        }

        [Fact]
        public void StartingThePollAgainLeavesOnePollThread()
        {
            CommunicationSingleton.CommunicationProtocol = Protocol.Mock;
            var link = CommunicationSingleton.Object();
            link.Open("COM1", "9600", "1");
            var parameter = NewParameter(1, false);
            var reads = 0;
            parameter.Value.PropertyChanged += (s, e) => { if (e.PropertyName == "Value") reads++; };
            // One poll thread at 100 ms gives about 10 reads in the second. Two threads would give
            // about 20, which is above the upper bound of 14.
            var updater = new NetworkParameterValueUpdater { UpdateRateInMs = 100 };
            var parameters = new ObservableCollection<Parameter> { parameter };
            try
            {
                updater.StartPoll(parameters);
                updater.StartPoll(parameters);
                System.Threading.Thread.Sleep(1000);
                updater.StopPoll();

                Assert.InRange(reads, 1, 14);
            }
            finally
            {
                link.Close();
            }
        }

        [Fact]
        public void WriteParameterFileWritesEachParameterAndStopsAtAFailingWrite()
        {
            string path = ParameterFile(
                "<SerializableParameter><Address>10</Address><Value>5</Value></SerializableParameter>" +
                "<SerializableParameter><Address>11</Address><Value>-6</Value></SerializableParameter>");
            var link = OpenCanLink();
            try
            {
                // Returns true when every parameter in the file is written.
                Assert.True(link.WriteParameterFile(path));
                // The file is closed again: it opens for writing with no sharing.
                new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
                Assert.Equal(5, ReadOne(link, 10));
                Assert.Equal(-6, ReadOne(link, 11));

                SimulatedBus.RemoveNode();
                // When a write fails, the call returns false rather than throwing.
                Assert.False(link.WriteParameterFile(path));
            }
            finally
            {
                link.Close();
                File.Delete(path);
            }
        }
    }

    public class AuthorizationTests
    {
        [Fact]
        public void LevelsFollowTheUserTableAndAWrongPasswordIsRefused()
        {
            Assert.Equal(1, Authorization.Authorize("Level1", "Level1").AuthLevel);
            Assert.Equal(2, Authorization.Authorize("Level2", "Level2").AuthLevel);
            Assert.Equal(3, Authorization.Authorize("Level3", "Level3").AuthLevel);
            Assert.Equal(4, Authorization.Authorize("Level4", "Level4").AuthLevel);
            // A wrong password and an unknown user both throw, rather than giving a lower level.
            Assert.Throws<AuthorizationException>(() => Authorization.Authorize("Level4", "Level1"));
            Assert.Throws<AuthorizationException>(() => Authorization.Authorize("Nobody", "Level1"));
        }
    }

    public class ConfigurationTests
    {
        [Fact]
        public void MissingFilesGetDefaultsAndASavedLayoutReadsBack()
        {
            // The configuration files live next to the assembly.
            string folder = Path.GetDirectoryName(Assembly.GetAssembly(typeof(XmlApplicationConfiguration)).Location);
            string dictionary = Path.Combine(folder, "SoldaLin.xml");
            string layout = Path.Combine(folder, "ApplicationLayout.xml");
            // Deleting both files makes the constructor create them with defaults.
            File.Delete(dictionary);
            File.Delete(layout);

            var configuration = new XmlApplicationConfiguration();
            Assert.True(File.Exists(dictionary));
            Assert.True(File.Exists(layout));
            Assert.Empty(configuration.GetParametersFromConfiguration());
            Assert.Empty(configuration.GetTabsFromConfiguration());

            var tab = new OuterTab { Name = "Motor" };
            tab.NestedTabs.Add(new InnerTab { GroupName = "Limits" });
            // SetLayouts saves to the layout file, so a new configuration reads the tab back.
            ConfigurationController.SetLayouts(new Layout { OuterTabs = new List<OuterTab> { tab }, StaticTabs = new List<StaticTab> { new StaticTab() } });

            var saved = new XmlApplicationConfiguration().GetTabsFromConfiguration();
            Assert.Equal("Motor", saved[0].Name);
            Assert.Equal("Limits", saved[0].NestedTabs[0].GroupName);

            // A dictionary that does not read is left as it is, not overwritten with an empty one.
            File.WriteAllText(dictionary, "<InternalAppEntity><Parameters>");
            Assert.Empty(new XmlApplicationConfiguration().GetParametersFromConfiguration());
            Assert.Equal("<InternalAppEntity><Parameters>", File.ReadAllText(dictionary));
            // Removes the broken dictionary, so later runs start from the defaults.
            File.Delete(dictionary);
        }
    }
}
