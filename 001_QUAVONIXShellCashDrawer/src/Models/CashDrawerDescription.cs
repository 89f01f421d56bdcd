/*
 * Models the JSON configuration: a list of entries, each giving a drawer's name, how it is
 * reached, the comma-separated bytes that open it, and the driver type to create by reflection.
 */
using System;
using System.Collections.Generic;

namespace QUAVONIX.Shell.CashDrawer.Models
{
    [Serializable]
    public enum PortType
    {
        Undefined,

        Com,

        Lpt,

        Usb
    }
    public class CashDrawerDescriptions
    {
        public List<CashDrawerDescription> CashDrawers { get; set; }
    }
    public class CashDrawerDescription
    {
        /// <summary>
        /// Undefined is the default, so an entry without a port type makes GenericCashDrawer.Open
        /// send nothing.
        /// </summary>
        public CashDrawerDescription()
        {
            PortType = PortType.Undefined;
        }
       
        public string Name { get; set; }

        public PortType PortType { get; set; }

        public string Port { get; set; }

        public string PortSettings { get; set; }

        public string OpenSignal { get; set; }

        public int UsbDeviceId { get; set; }

        public bool IsPredefined { get; set; }

        public string InstanceType { get; set; }
    }
}
