using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using SoldaLin;
using Xunit;

namespace LibraryTests
{
    public class SoldaLinTests
    {
        // The root the programs read their dictionary file (SoldaLin.xml) into.
        public class InternalAppEntity
        {
            /// <summary>
            /// XmlSerializer takes the root element name from the class name, so this class must
            /// keep the name InternalAppEntity.
            /// </summary>
            public List<ParameterDescription> Parameters;
        }

        /// <summary>
        /// The first entry sets every field. The second sets only address and name, so the defaults
        /// can be checked.
        /// </summary>
        const string Dictionary = @"<InternalAppEntity><Parameters>
  <ParameterDescription FirmwareVersion='2.5' FaultIndicator='true'>
    <BitField><string>Overvoltage</string><string>Undervoltage</string></BitField>
    <WatchdogValues><OnValue>5</OnValue><OffValue>-1</OffValue></WatchdogValues>
    <AccessLevel>2</AccessLevel><Address>260</Address><Read>true</Read><Write>false</Write>
    <Name>Faults</Name><Scale>1</Scale><Units>bits</Units>
    <Description>first__n__second</Description>
    <Convert><Up>value = value * 2</Up><Down>value = value / 2</Down></Convert>
  </ParameterDescription>
  <ParameterDescription><Address>7</Address><Name>Speed</Name></ParameterDescription>
</Parameters></InternalAppEntity>";

        static List<ParameterDescription> Load()
        {
            var serializer = new XmlSerializer(typeof(InternalAppEntity));
            return ((InternalAppEntity)serializer.Deserialize(new StringReader(Dictionary))).Parameters;
        }

        [Fact]
        public void DictionaryDeserializesIntoParameterDescriptions()
        {
            var parameters = Load();
            Assert.Equal(2, parameters.Count);
            var faults = parameters[0];
            // The FirmwareVersion attribute reads as a number: '2.5' gives 2.5.
            Assert.Equal(2.5, faults.FirmwareVersion);
            Assert.True(faults.FaultIndicator);
            Assert.Equal(new[] { "Overvoltage", "Undervoltage" }, faults.BitField);
            Assert.Equal(5, faults.WatchdogValues.OnValue);
            Assert.Equal(-1, faults.WatchdogValues.OffValue);
            Assert.Equal(260, faults.Address);
            // "__n__" in the description becomes Environment.NewLine.
            Assert.Equal("first" + Environment.NewLine + "second", faults.Description);
            Assert.Equal("value = value * 2", faults.Convert.Up);

            var speed = parameters[1];
            // Without the elements, FaultIndicator is false and Description is null. Convert still
            // exists, and its scripts are empty strings, not null.
            Assert.False(speed.FaultIndicator);
            Assert.Null(speed.Description);
            Assert.Equal("", speed.Convert.Up);
            Assert.Equal("", speed.Convert.Down);
        }
    }
}
