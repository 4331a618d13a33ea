/*
 * Moves parameter data and firmware between this application and a connected device, and keeps the
 * shared parameter model in the static PModel. Parameter dictionaries loaded from .asi XML replace
 * PModel's descriptions and are also saved to configuration. Firmware goes out either through the
 * CAN library or through native serial bootloader calls, one hex line at a time. Parameter blocks
 * are read into, or written from, XML lists of address/value strings in chunks of up to 64 words.
 * Long operations run as the ThreadWork of a FileOperationsWorkerThread and report progress
 * through the start, success, percentage and failure callbacks the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Xml.Serialization;
using EHXDecoder;
using Microsoft.Win32;
using PythonEngine;
using log4net;
using CANLib;
using BACDoor.Dialogs;

namespace BACDoor
{
	public class ParameterController
	{
		/// <summary>
		/// Native bootloader entry points, used only by GoRaLinkDownloader in the order
		/// InitComWithBaud, SetSectorMask, InitializeDownLoad, WriteHexLine per line,
		/// CallRemoteReset, Close; a 0 result from the int functions is treated as failure.
		/// </summary>
		[DllImport("ASIBootLoader.dll")]
		private static extern unsafe int InitComWithBaud(char* pstr_port, uint baudrate);

		[DllImport("ASIBootLoader.dll")]
		private static extern int Close();

		[DllImport("ASIBootLoader.dll")]
		private static extern void SetSectorMask(int mask);

		[DllImport("ASIBootLoader.dll")]
		private static extern void CallRemoteReset();

		[DllImport("ASIBootLoader.dll")]
		private static extern unsafe int WriteHexLine(char* buffer);

		[DllImport("ASIBootLoader.dll")]
		private static extern int InitializeDownLoad();

		public void FileOpen()
		{
			// The try covers only the load, so cancelling does nothing and any load error, such as
			// malformed XML, becomes a message box instead of an exception.
			var dialog = new OpenFileDialog {Filter = "ASI files (*.asi)|*.asi|All files (*.*)|*.*"};
			var result= dialog.ShowDialog();
			try
			{
				if (result != null && (bool) result)
				{
					LoadObjectDictionary(dialog.FileName);
				}
			}
			catch (Exception)
			{
				MessageBox.Show("Error opening this Asi file. ", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		/// <summary>
		/// Loads a dictionary in the form of the program's dictionary file and keeps it as the
		/// configuration.
		/// </summary>
		public void LoadObjectDictionary(string sFilename)
		{
			// A deserialization error throws before PModel or the configuration is touched; on
			// success both receive the same Parameters list.
			using (var reader = new StreamReader(sFilename))
			{
				var entity = (XmlApplicationConfiguration.InternalAppEntity)new XmlSerializer(typeof(XmlApplicationConfiguration.InternalAppEntity)).Deserialize(reader);
				PModel.ParameterDescriptions = entity.Parameters;
				ConfigurationController.SaveParametersToConfiguration(entity.Parameters);
			}
		}

		/// <summary>
		/// The Enter*BootLoader methods each write one word to address 510 and differ only in the
		/// value written, from 0x7FFF down to 0x7FFA.
		/// </summary>
		internal void EnterBootLoader()
		{
			CommunicationSingleton.Object().WriteOnce(510, 1, new short[] {32767}); //0x7FFF
		}

		internal void EnterLinPodBootLoader()
		{
			CommunicationSingleton.Object().WriteOnce(510, 1, new short[] {32766}); //0x7FFE
		}

		internal void EnterLinDisplayBootLoader()
		{
			CommunicationSingleton.Object().WriteOnce(510, 1, new short[] {32765}); //0x7FFD
		}

		internal void EnterLinBmsBootLoader() 
		{
			CommunicationSingleton.Object().WriteOnce(510, 1, new short[] {32764}); //0x7FFC
		}

		internal void EnterLinVCMBootLoader()
		{
			CommunicationSingleton.Object().WriteOnce(510, 1, new short[] {32763}); //0x7FFB
		}

		internal void EnterModbusVCMBootLoader()
		{
			CommunicationSingleton.Object().WriteOnce(510, 1, new short[] {32762}); //0x7FFA
		}


		/// <summary>
		/// Static, so every instance and the static helpers share it; loading a dictionary replaces
		/// its descriptions, and the upgrade code reads versions and groups from it.
		/// </summary>
		public static ParameterModel PModel { get; set; } = new ParameterModel();


		/// <summary>
		/// Element type of the XML lists written by ParamsToFile2Block and read by FileToParams;
		/// both strings are parsed as integers on load, so non-numeric text throws.
		/// </summary>
		public class SerializableParameter
		{
			public string Address { get; set; }
			public string Value { get; set; }
		}

		public static void TriggerParamsToFlash()
		{
			if (!CommunicationSingleton.Object().IsOpen)
			{
				MessageBox.Show("First connect using COM port", "No com port is open", MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			// Default is 0x7FFF at address 511; a missing VCMSaveToFlash setting compares unequal
			// to "true" and keeps this default.
			var value = new short[1];
			ushort addr = 511;
			value[0] = 0x7fff;
			//if VCM boot mode, need to write 00FF to trigger flash write
			if (string.Compare(ConfigurationManager.AppSettings["VCMSaveToFlash"], "true", StringComparison.OrdinalIgnoreCase) == 0)
            {
				value[0] = 0x3fff;
				addr = 0xff;
			}
			CommunicationSingleton.Object().WriteAndBlock(addr, 1, value, 5000);

		}

        //the CAN bootload is an async action, so we don't expect exceptions to make their way back to the original try/catch/block after this function has returned.  So, we'll log the exceptions instead
		internal void GoCANBootloader(EhexDataEntity ehxEntity, string nodeId, string baudrate, Action start, Action success, Action<int> percentage, Action failure)
		{
			new FileOperationsWorkerThread
			{
				ThreadWork = () =>
				{
					try
					{
						// Progress is reset and start fired inside the worker, so a bad node id
						// below still reports start before failure.
						percentage(0);
						start?.Invoke();
						if (!uint.TryParse(nodeId, out var uintNodeId))
						{
							MessageBox.Show("Com Port not selected", "Error loading firmware", MessageBoxButton.OK, MessageBoxImage.Hand);
							failure?.Invoke();
							return;
						}

						var model = int.Parse(ehxEntity.hex.DocumentNodes[1].InnerText.Substring(3, 4), NumberStyles.HexNumber); //read the code exported by the software building utility, and store it in an int
						// The parsed model sets the boolean to true for values up to 4095;
						// characters 3–6 reading "1000" give 4096 and pass false, and the
						// FastButUnstableCanCommOnBootload setting is passed as a case-insensitive
						// "true" test.
						new CANLib.CANBootloader(ehxEntity, uintNodeId, baudrate, percentage, (model <= 4095), (String.Compare(ConfigurationManager.AppSettings["FastButUnstableCanCommOnBootload"], "true", StringComparison.OrdinalIgnoreCase) == 0)).StartBootloader();
						// Reached only when StartBootloader returns without throwing.
						success?.Invoke();
					}
					catch (CANLib.CANBootloadException ex)
                    {
						// Bootloader errors and any other exception are logged separately, and
						// both end in failure, so no exception leaves the worker.
						LoggerFactory.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType).Error("CAN Bootload Failed: " + ex);
						failure?.Invoke();
					}
					catch (Exception ex)
					{
						LoggerFactory.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType).Error("CAN Bootload Failed unexpectedly: " + ex);
						failure?.Invoke();
					}

				}
			}.Start();
		}

		internal void GoRaLinkDownloader(EhexDataEntity entity, string port, Action start, Action success, Action<int> percentage, Action failure)
        {
			// Uses 115200 as the baud rate.
			GoRaLinkDownloader(entity, port, 115200, start, success, percentage, failure);
		}
		internal unsafe void GoRaLinkDownloader(EhexDataEntity entity, string port, uint baudrate, Action start, Action success, Action<int> percentage, Action failure)
		{
			new FileOperationsWorkerThread
			{
				ThreadWork = () =>
				{
					try
					{
						// 0 divided by the line count is 0; with no hex lines this divides by zero
						// and the outer catch reports failure.
						percentage(0 / entity.hex.DocumentNodes.Length);
						start?.Invoke();

						//open port.
						if (port == null)
						{
							MessageBox.Show("Com Port not selected", "Error loading firmware", MessageBoxButton.OK, MessageBoxImage.Hand);
							failure?.Invoke();
							return;
						}
						// The native side takes an ANSI C string, so the port name is copied to
						// unmanaged memory; it is freed once the port is closed or failed to open.
						var pstrPort = (char*)Marshal.StringToHGlobalAnsi(port).ToPointer(); //convert string to ANSI chars
						// The port could not be opened; the string is freed here because the
						// finally below, which also frees it, has not been entered yet.
						if (InitComWithBaud(pstrPort, baudrate) == 0)
						{
							Marshal.FreeHGlobal((IntPtr)pstrPort);
							MessageBox.Show("Can't open " + port, "Error loading firmware", MessageBoxButton.OK, MessageBoxImage.Hand);
							failure?.Invoke();
							return;
						}

						try
						{
							// The sector mask is read as hexadecimal text, so "FF" gives 255;
							// invalid text throws, the finally still closes the port, and the
							// outer catch reports failure.
							SetSectorMask(Convert.ToInt32(entity.sectormask, 16));
							// Returning from inside this try still runs the finally, so the port
							// is closed and its string freed on this path as well.
							if (InitializeDownLoad() == 0)
							{
								MessageBox.Show("Failed to Initialize Download.", "Error loading firmware", MessageBoxButton.OK, MessageBoxImage.Hand);
								failure?.Invoke();
								return;
							}

							var count = 0;
							// Lines are sent in document order; progress after each is
							// count*100/total, so 50 of 200 lines reports 25.
							foreach (var n in entity.hex.DocumentNodes)
							{
								// Each hex line gets its own unmanaged ANSI copy, freed once the
								// line is written or has failed.
								var buffer = (char*)Marshal.StringToHGlobalAnsi(n.InnerText).ToPointer();
								//input data
								Thread.Yield();
								// A line gets one attempt plus up to 3 retries a second apart; a
								// further failure frees the line and reports failure, and the
								// finally still closes the port.
								var f_cnt = 0;
								//retries
								while (WriteHexLine(buffer) == 0)
								{
									if (f_cnt < 3)
									{
										f_cnt++;
										Thread.Sleep(1000);
									}
									else
									{
										Marshal.FreeHGlobal((IntPtr)buffer);
										failure?.Invoke();
										return;
									}
								}
								Marshal.FreeHGlobal((IntPtr)buffer);

								count++;
								percentage(count * 100 / entity.hex.DocumentNodes.Length);
							}

							// The reset runs only after every line was written, with a one-second
							// wait before the port is closed.
							CallRemoteReset();
							Thread.Sleep(1000);
						}
						finally
						{
							Close();
							Marshal.FreeHGlobal((IntPtr)pstrPort);
						}

						// Only reached after a full download; every early return above skips it.
						success?.Invoke();
					}
					catch (Exception ex)
					{

						// Catches errors from the native calls and from the callbacks alike and
						// turns them into failure.
						LoggerFactory.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType)
							.Error("Bootload Failed: " + ex);
						failure?.Invoke();
					}
				}
			}.Start();
		}

		/// <summary>
		/// Needs an open connection; cancelling the dialog skips start, otherwise the 256 addresses
		/// from 0 are read and written to the chosen file.
		/// </summary>
		internal void SaveParameters(Action start, Action success, Action<int> percentage, Action failure)
		{
			if (!CommunicationSingleton.Object().IsOpen)
			{
				MessageBox.Show("First connect using COM port", "No com port is open", MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			var dialog = new SaveFileDialog
			{
				Filter = "Xml files (*.xml)|*.xml|All files (*.*)|*.*"
			};

			var dialogResult = dialog.ShowDialog();
			if (dialogResult != null && (bool)dialogResult)
			{
				start?.Invoke();
				ParamsToFile2Block(dialog.FileName,success,percentage,failure,0);
			}

		}

		/// <summary>
		/// Same connection guard as saving; cancelling returns before start is invoked.
		/// </summary>
		internal void LoadParameters(Action start, Action success, Action<int> percentage, Action failure)
		{
			if (!CommunicationSingleton.Object().IsOpen)
			{
				MessageBox.Show("First connect using COM port", "No com port is open", MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			var dialog = new OpenFileDialog
			{
				Filter = "Xml files (*.xml)|*.xml|All files (*.*)|*.*"
			};
			var dialogResult = dialog.ShowDialog();
			if (dialogResult == null || !(bool)dialogResult)
			{
				return;
			}

			start?.Invoke();
			FileToParams(dialog.FileName,success,percentage,failure);

		}

		/// <summary>
		/// Sorts the file's entries by address and writes consecutive runs of up to 64 words per
		/// Write call on the worker.
		/// </summary>
		private static void FileToParams(string path, Action success, Action<int> percentage, Action failure)
		{
			var serializer = new XmlSerializer(typeof(List<SerializableParameter>));

			//read parameters from file
			List<SerializableParameter> plist;
			// Reading and sorting happen on the calling thread, so a bad file throws to the caller
			// rather than inside the worker.
			using (var reader = new StreamReader(path))
				plist = (List<SerializableParameter>)serializer.Deserialize(reader);

			//sorted ascendingly based on the address to make writing to Inverter faster
			plist.Sort((x, y) =>
			{
				// Equal addresses compare as 0; List.Sort is not stable, so the order of duplicate
				// addresses is unspecified.
				var xAddress = short.Parse(x.Address);
				var yAddress = short.Parse(y.Address);
				if (xAddress == yAddress)
				{
					return 0;
				}

				if (xAddress < yAddress)
				{
					return -1;
				}
				return 1;
			});

			// i and chunk are captured by the worker: i walks plist across batches, and chunk is
			// reused, with only its first j entries sent each time.
			var i = 0;
			var chunk = new short[64];
			new FileOperationsWorkerThread
			{
				ThreadWork = () =>
				{
					while (i < plist.Count)
					{
						ushort j = 0;
						// The batch starts at the current entry's address; 70 consecutive
						// addresses from 0 are written as 0..63 and then 64..69.
						ushort address = ushort.Parse(plist[i].Address);
						while (j < 64 && i < plist.Count)
						{
							// The entry at a gap starts the next batch: addresses 10,11,13 write
							// 10..11 as one block of 2, then 13.
							if (short.Parse(plist[i].Address) - (short)j != address)
							{
								break;
							}
							chunk[j] = short.Parse(plist[i].Value);
							i++;
							j++;
						}
						try
						{
							CommunicationSingleton.Object().Write(address, j, chunk);
							// Progress is the share of entries written, so 64 of 70 reports 91.
							percentage?.Invoke(100 * i / plist.Count);
						}
						catch
						{
							// Failure is reported and the exception rethrown, ending the loop
							// without success.
							failure?.Invoke();
							throw;
						}
					}
					success?.Invoke();
				}
			}.Start();
		}

		/// <summary>
		/// Like SaveParameters, but reads two 256-address blocks, starting at 0 and 1792, into one
		/// file.
		/// </summary>
		internal void SaveParametersAlternate(Action start, Action success, Action<int> percentage, Action failure)
		{
			if (!CommunicationSingleton.Object().IsOpen)
			{
				MessageBox.Show("First connect using COM port", "No com port is open", MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			var dialog = new SaveFileDialog
			{
				Filter = "Xml files (*.xml)|*.xml|All files (*.*)|*.*"
			};

			var dialogResult = dialog.ShowDialog();
			if (dialogResult != null && (bool)dialogResult)
			{
				start?.Invoke();
				ParamsToFile2Block(dialog.FileName,success,percentage,failure,new short[] { 0, 1792 });
			}
		}

		private static void ParamsToFile2Block(string path, Action success, Action<int> percentage, Action failure, short startaddresses)
		{
			// Wraps a single start address in an array.
			ParamsToFile2Block(path, success, percentage, failure, new short[] { startaddresses });
		}

		/// <summary>
		/// Every block is read before the file is written, so a read error leaves the file
		/// untouched.
		/// </summary>
		private static void ParamsToFile2Block(string path, Action success, Action<int> percentage, Action failure, short[] startaddresses)
		{
			var serializer = new XmlSerializer(typeof(List<SerializableParameter>));
			var dict = new List<SerializableParameter>();
			var chunk = new short[64];
			var pblock = new short[256];
			new FileOperationsWorkerThread
			{
				ThreadWork = () =>
				{
					//for each of the startaddresses passed in
					for (var j = 0; j < startaddresses.Length; j++)
                    {
						var blockstart = startaddresses[j];
						//read the block in subblocks of 64 addresses
						for (var i = blockstart; i < blockstart + 256; i += 64)
						{
							try
							{
								CommunicationSingleton.Object().Read((ushort)i, 64, chunk);
								// Each 64-word read lands at offset 0, 64, 128 or 192 within the
								// block.
								chunk.CopyTo(pblock, i - blockstart);
								if (percentage != null)
								{
									// Each block owns 100/n percent; with two blocks, the read at
									// offset 128 of the second reports 50 + 25 = 75.
									var part = 100.0 / startaddresses.Length;
									var sub = part * (i - blockstart) / 256;
									var stage = part * j;
									percentage((int)(stage + sub));
								}
							}
							catch
							{
								failure?.Invoke();
								throw;
							}
						}
						for (var i = 0; i < 256; i++)
						{
							// Addresses are stored as absolute values, so the second block of
							// SaveParametersAlternate starts at 1792.
							dict.Add(new ParameterController.SerializableParameter { Address = (i + blockstart).ToString(), Value = pblock[i].ToString() });
						}
					}
					// StreamWriter overwrites any existing file at the path.
					using (var writer = new StreamWriter(path))
					{
						serializer.Serialize(writer, dict);
					}
					success?.Invoke();
				}
			}.Start();
		}

		/// <summary>
		/// Returns false if the version dialog is cancelled or fails; otherwise it starts the
		/// worker and returns true at once, before any address is upgraded.
		/// </summary>
		private bool UpgradeAction(Action start, Action<int> percentage, Action end)
		{
			var chunk = new short [1];
			var versions = PModel.GetParameterFirmwareVersions().ToList();
			if (!GetUpgradeVersions(versions, out double newVersion, out double nextLowestVersion, out double oldVersion)) return false;
			new FileOperationsWorkerThread
			{
				ThreadWork = () =>
				{
					start();
					// Each address from 0 to 255 is read one at a time and handed to
					// PModel.Upgrade with its current value and a callback.
					for (var address = 0; address < 256; address++)
					{
						try
						{
							CommunicationSingleton.Object().Read((ushort)address, 1, chunk);
							// The copy fixes this iteration's address for the callback instead of
							// the shared loop variable.
							var currentAddress = address;
							PModel.Upgrade(oldVersion, newVersion, chunk[0], address, (targetAddress, value) =>
							{
								// Only values that differ from the word just read are written
								// back.
								if (value != chunk[0])
								{
									CommunicationSingleton.Object().Write((ushort)targetAddress, 1, new short[] { value });
								}
								percentage(currentAddress * 100 / 256);
								Thread.Sleep(10);
								// At address 255 the new version is stored at address 67 as
								// thousandths, so 2.5 is written as 2500, then the parameters are
								// reread and end is invoked.
								if (targetAddress != 255)
								{
									return;
								}
								//last address reached: store the new version
								chunk[0] = (short)(newVersion * 1000);
								CommunicationSingleton.Object().Write(67, 1, chunk);
								refreshParameters();
								end();
							});
						}
						catch (Exception e)
						{
							// An error at one address is logged and shown, and the loop goes on to
							// the next address.
							LoggerFactory.GetLogger(GetType()).ErrorFormat("Error upgrading parameters {0}", e);
							MessageBox.Show("Could not Upgrade. See log file for details", "Upgrade Error", MessageBoxButton.OK, MessageBoxImage.Hand);
						}
					}
                }
			}.Start();
			return true;
		}

		private static void refreshParameters()
        {
			IParameterValueUpdater updater = new NetworkParameterValueUpdater();
			// Flattens every group and rereads its save, temporary and read-only parameters from
			// the device.
			foreach (var group in PModel.ParameterGroups.SelectMany(group => group))
			{
				updater.Read(group.SaveParameters);
				updater.Read(group.TemporaryParameters);
				updater.Read(group.ReadOnlyParameters);
			}
		}

		private bool GetUpgradeVersions(List<double> versions, out double newVersion, out double nextLowest, out double oldVersion)
		{
			var chunk = new short[1];
			var versionDoc = new UpgradeDialog();
			versions.Sort();
			foreach (var version in versions)
			{
				versionDoc.fromVersionListBox.Items.Add(version);
				versionDoc.toVersionListBox.Items.Add(version);
			}

			CommunicationSingleton.Object().Read(67, 1, chunk);
			// The device stores the version as thousandths, so 2500 reads as 2.5.
			var checkVersion = (double)chunk[0] / 1000;

			// Pairwise keeps the closer version unless it lies above the device version; for 1.0,
			// 2.0, 3.0 and 2.4 the result is 2.0. An empty list throws.
			nextLowest = versions.Aggregate((g, h) => (Math.Abs(checkVersion - g) < Math.Abs(checkVersion - h) ?
				(checkVersion - g >= 0 ? g : h) :
				(checkVersion - h >= 0 ? h : g)));
			versionDoc.fromVersionListBox.SelectedItem = nextLowest;

			versionDoc.ShowDialog();
			
			// NaN keeps the out values assigned on every path and shows up in the log if a cast
			// fails.
			oldVersion = double.NaN;
			newVersion = double.NaN;
			// Only an explicit false cancels; a null result goes on to read the selections.
			if (versionDoc.DialogResult.HasValue && !versionDoc.DialogResult.Value)
			{
				return false;
			}
			try
			{
				// Unboxing a null selection throws, which is reported below as an upgrade error.
				oldVersion = (double)versionDoc.fromVersionListBox.SelectedItem;
				newVersion = (double)versionDoc.toVersionListBox.SelectedItem;
			}
			catch (Exception e)
			{
				LoggerFactory.GetLogger(GetType()).DebugFormat("Cannot upgrade versions from {0} to {1}. Exception: {2}", oldVersion, newVersion, e);
				MessageBox.Show("Could not Upgrade. See log file for details", "Upgrade Error", MessageBoxButton.OK, MessageBoxImage.Hand);
				return false;
			}
			return true;
		}

		public bool UpgradeParameters(System.Windows.Controls.TextBox textBox, Action start, Action<int> percentage, Action end)
		{
			// Python output is sent to the text box before the upgrade runs.
			PythonEngine.PythonEngine.OutputTextWriterRedirect = new TextBoxStreamWriter(textBox);
			PythonEngine.PythonEngine.OutputRedirect = new PythonStream(textBox);
			return UpgradeAction(start, percentage, end);
		}

		/// <summary>
		/// True only when a file was chosen and the action finished without throwing; cancelling
		/// returns false, and errors show a message and return false.
		/// </summary>
		public bool RunFileDialogAction(Action<string> action, string filter)
		{
			var dialog = new OpenFileDialog { Filter = filter };
			var result = dialog.ShowDialog();

			try
			{
				if (result != null && (bool)result)
				{
					action(dialog.FileName);
					return true;
				}

				return false;
			}
			catch (Exception)
			{
				MessageBox.Show("Error opening this file. ", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
				return false;
			}
		}

		public bool AnalyzeParameters()
		{
			// Opens the chosen XML through CommunicationSingleton.Open with both other arguments
			// null.
			return RunFileDialogAction(s =>
				CommunicationSingleton.Object().Open(s, null, null),"Configuration files (*.xml)|*.xml|All files (*.*)|*.*");
		}
	}
}
