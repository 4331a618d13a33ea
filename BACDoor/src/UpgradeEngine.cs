/*
 * A Python engine that carries an upgrade's callback and target address.
 */
using System;
using PythonEngine;

namespace BACDoor
{
    public class UpgradeEngine : PythonEngine.PythonEngine
    {
        public Action<int, short> Callback { get; set; }
        public int Address { get; set; }
    }
}
