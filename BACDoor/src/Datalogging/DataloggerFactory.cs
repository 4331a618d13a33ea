/*
 * Picks a datalogger from the DatalogType app setting: the exact string "Modbus" returns the
 * shared CommunicationSingleton object after disabling and then re-enabling its datalog, and any
 * other value, including a missing key, returns a new DefaultFileDatalogger.
 */
using System;
using System.Configuration;

namespace BACDoor.Datalogging {
    class DataloggerFactory {

        static public IDataloggable CreateDataLogger() {

            var type = ConfigurationManager.AppSettings["DatalogType"];

            if (type == "Modbus") {
                return CreateModbusDatalogging();
            }

            return CreateDefaultFileDatalogger();
        }

        static IDataloggable CreateDefaultFileDatalogger () {
            return new DefaultFileDatalogger();
        }

        static IDataloggable CreateModbusDatalogging() {
            CommunicationSingleton.Object().DisableDatalog();
            CommunicationSingleton.Object().EnableDatalog();
            return CommunicationSingleton.Object();
        }
    }
}
