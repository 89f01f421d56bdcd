/*
 * Turns an open request into calls on drawer drivers listed in the shared JSON configuration. A
 * known model name is opened directly. Any other name is treated as a printer, and its port is
 * resolved for both the M-S and the 16″ drawer, which are then both opened. Each matching driver
 * is created by reflection, given a port, then opened, and failures come back as a response.
 */
using QUAVONIX.Shell.CashDrawer.Constants;
using QUAVONIX.Shell.CashDrawer.Interfaces;
using QUAVONIX.Shell.CashDrawer.Models;
using System;

namespace QUAVONIX.Shell.CashDrawer.Services
{
    public class CashDrawerInteraction : ICashDrawerInteraction
    {
        /// <summary>
        /// True only when the first element is one of the three model names. Later elements are not
        /// checked, and null or empty gives false.
        /// </summary>
        public bool isModel(string[] printerNames = null)
        {

            if (printerNames != null && printerNames.Length > 0)
            {
                if (printerNames[0] == APG_Vasario_Cash_Drawer || printerNames[0] == Cash_Drawer || printerNames[0] == MS_Cash_Drawer)
                    return true;
            }
            return false;
        }

        public CashDrawerResponse OpenCashDrawer(string[] printerNames = null, ConfigDrawerRes configDrawer = null)
        {
            try
            {

                // Example: {"Star TSP100 Tear Bar (TSP113)", "Reliance"} is not a model, so only
                // the first name is used to resolve ports. The M-S drawer is opened and its result
                // discarded, and the returned response comes from the 16″ drawer alone.
                if (!isModel(printerNames))
                {
                    // The M-S drawer needs a printer name; without one only the 16″ drawer is
                    // opened, with the given configDrawer if there is one.
                    if (printerNames != null && printerNames.Length > 0)
                    {
                        configDrawer = ConfigureCashDrawer(Cash_Drawer, printerNames[0]);
                        var  configDrawer_MS = ConfigureCashDrawer(MS_Cash_Drawer, printerNames[0]);
                        OpenCashDrawerMethod(new string[] { MS_Cash_Drawer }, configDrawer_MS);
                    }
                    printerNames = new string[] { Cash_Drawer };
                }
                return OpenCashDrawerMethod(printerNames, configDrawer);
            }
            catch (Exception ex)
            {
                return new CashDrawerResponse() { IsSuccessful = false, ErrorMessage = ex.Message };
            }
        }
        /// <summary>
        /// Opens every configured drawer whose name matches a name in the array. Reports success
        /// even when no name matched, and the last error when an Open call failed.
        /// </summary>
        private CashDrawerResponse OpenCashDrawerMethod(string[] printerNames = null, ConfigDrawerRes configDrawer = null)
        {
            try
            {
                var cashDrawerDescriptions = DrawersConfig.GetConfig();
                string openError = null;
                // An APG name is rewritten in place to the 16″ name, which also changes the
                // caller's array, so the 16″ entry is the one matched.
                if (printerNames != null && printerNames.Length > 0 &&   printerNames[0] == APG_Vasario_Cash_Drawer)
                {
                    printerNames[0] = Cash_Drawer;
                }

                foreach (var printerName in printerNames)
                {
                    foreach (var drawerDescription in cashDrawerDescriptions.CashDrawers)
                    {
                        if (drawerDescription.Name != printerName)
                        {
                            continue;
                        }
                        // Resolved settings override the entry's type name. A null or unknown type
                        // name makes GetType or CreateInstance throw, and the outer catch returns
                        // that as a failure.
                        var instanceType = (configDrawer != null) ? configDrawer.InstanceType : drawerDescription.InstanceType;
                        var cashDrawer = Activator.CreateInstance(Type.GetType(instanceType)) as ICashDrawer;
                        if (cashDrawer == null)
                        {
                            // A type that does not implement ICashDrawer is reported as a failure.
                            return new CashDrawerResponse() { IsSuccessful = false, ErrorMessage = "Not a cash drawer type: " + instanceType };
                        }
                       
                        // Without resolved settings, the driver finds its own port from the name.
                        // With them, SetPort is used instead, so the drivers' already-initialized
                        // guard and their port lookup are skipped.
                        if (configDrawer == null)
                        {
                            if (string.IsNullOrEmpty(printerName))
                            {
                                cashDrawer.Initialize(drawerDescription.Name);
                            }
                            else
                            {
                                cashDrawer.Initialize(printerName);
                            }
                        }
                        else
                        {
                            cashDrawer.SetPort(configDrawer.Port);
                        }
                       
                        if (cashDrawer is ICashDrawerGeneric)
                        {
                            // This writes into the cached DrawersConfig entry, so the override
                            // remains for later calls that pass no settings.
                            if (configDrawer!=null)
                            drawerDescription.OpenSignal = configDrawer.OpenSignal;
                            (cashDrawer as ICashDrawerGeneric).InitializeGeneric(drawerDescription);
                        }
                        try
                        {
                            // An Open failure is kept for the response, so one faulty drawer does
                            // not stop the others from being tried.
                            cashDrawer?.Open();
                        }
                        catch (Exception ex)
                        { openError = ex.Message; }
                        // With resolved settings, only the first entry matching this name is
                        // opened; without them, every entry with the name is opened. The break
                        // ends only the inner loop.
                        if (configDrawer !=null)
                        {
                            break;
                        }
                    }

                }
                return new CashDrawerResponse() { IsSuccessful = openError == null, ErrorMessage = openError };
            }
            catch (Exception ex)
            {
                return new CashDrawerResponse() { IsSuccessful = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// These must equal Name values in the JSON exactly; the 16″ name uses a double-prime
        /// character, not a straight quote.
        /// </summary>
        private const string Cash_Drawer = "16″ Cash Drawer";
        private const string MS_Cash_Drawer = "M-S Cash Drawer";
        private const string APG_Vasario_Cash_Drawer = "APG Vasario Cash Drawer";
        /// <summary>
        /// Takes the first entry whose Name equals the model and creates its driver only to ask for
        /// the printer's port. Returns null when no entry matches or the type is not a drawer.
        /// Example: a network-driver entry and a printer on LPT1: give Port "LPT1:", while a
        /// generic or USB driver gives an empty port.
        /// </summary>
        public ConfigDrawerRes ConfigureCashDrawer(string cashDrawerModel, string printerName)
        {
            if (cashDrawerModel == APG_Vasario_Cash_Drawer)
            {
                cashDrawerModel = Cash_Drawer;
            }
            var cashDrawerDescriptions = DrawersConfig.GetConfig();
            foreach (var drawerDescription in cashDrawerDescriptions.CashDrawers)
            {
               
                    if (drawerDescription.Name == cashDrawerModel)
                    {
                    var cashDrawer = Activator.CreateInstance(Type.GetType(drawerDescription.InstanceType)) as ICashDrawer;
                    if (cashDrawer == null)
                    {
                        return null;
                    }
                    var port = cashDrawer.GetPrinterPort(printerName);
                    
                    return new ConfigDrawerRes() { InstanceType = drawerDescription.InstanceType, Port = port, OpenSignal = drawerDescription.OpenSignal };
                }

            }
            return null;
        }
    }
}
