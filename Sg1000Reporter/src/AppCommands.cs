/*
 * Exposes WPF commands, each a WpfUiRelayCommand that pairs a label and a description with an
 * execute action and a can-execute predicate over a ConnectionManager or Sg1000Device view model.
 * The log commands switch the device's polling off and read data through the device. They turn the
 * result into a DevExpress report and either show it in an EventLog window or export it as PDF
 * into the device's data folder. Then they switch polling back on. The two private builders wrap
 * one message in a one-item list as the report's data source and hand that same list to every
 * subreport just before it prints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using log4net;
using Galtetia.Communications;
using Galtetia.Communications.Model;
using Galtetia.Communications.Sg1000;
using Peek.Common.Commands;
using Sg1000Reporter.Reports;
using Sg1000Reporter.Views;


namespace Sg1000Reporter
{
    public static class AppCommands
    {
        /// <summary>
        /// Shared by every command, though only SaveAllEvents writes to it, once for each summary
        /// entry that fails.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AppCommands));

        #region Connection
        /// <summary>
        /// The wait cursor stays up while ConnectToIp runs and is cleared afterwards. The command
        /// is enabled only when a ConnectionManager is bound and it reports that it can connect.
        /// </summary>
        public static ICommand ConnectToIp = new WpfUiRelayCommand<ConnectionManager>("Connect",
            "Open connection using Ethernet settings", vm =>
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                vm.ConnectToIp();
                Mouse.OverrideCursor = null;
            },
            vm => vm != null && vm.CanConnect());

        public static ICommand Disconnect = new WpfUiRelayCommand<ConnectionManager>("Disconnect",
            "Close current connection", vm => vm.Disconnect(), vm => vm != null && vm.CanDisconnect());
        #endregion


        #region Program Card
        /// <summary>
        /// Disabled while the connection is in the Listening state, as are most device commands
        /// below.
        /// </summary>
        public static ICommand RefreshConfiguration = new WpfUiRelayCommand<Sg1000Device>("Refresh Configuration",
            "Request configuration from the connected unit",
            vm =>
            {
                vm.Status = null;   // We don't want the status while updating the configuration.
                vm.ReadConfiguration();
            },
            vm => (vm != null) && vm.Connection.State != SgConnectionState.Listening);

        public static ICommand RefreshProgramCard = new WpfUiRelayCommand<Sg1000Device>("Refresh Program Card",
            "Request program card info from the connected unit",
            vm => vm.ReadProgramCard(),
            vm => (vm != null) && vm.Connection.State != SgConnectionState.Listening);
        #endregion


        #region Event Logs
        /// <summary>
        /// The event index comes from the current Status and the flash bank defaults to 0. A null
        /// Status or a FaultEventIndex of 0 or less leaves the command disabled.
        /// </summary>
        public static ICommand ShowEventReport = new WpfUiRelayCommand<Sg1000Device>("Get Current Fault Log",
            "Get the event log for the currently active fault",
            vm => ExecuteGetEventLog(vm, vm.Status.FaultEventIndex),
            vm => (vm != null)&&(vm.Connection.State != SgConnectionState.Listening) && vm.Status?.FaultEventIndex > 0);

        /// <summary>
        /// Both the event index and the flash bank come from the entry selected in the summary log
        /// window. With no selection, or an index of 0 or less, the command is disabled.
        /// </summary>
        public static ICommand ShowSelectedEventReport = new WpfUiRelayCommand<Sg1000Device>("Get Selected Event Log",
            "Get the event log for the currently active fault",
            vm =>
            {
                var logIndex = vm.SummaryLog.SelectedEntry.EventLogIndex;
                var flashBankNumber = vm.SummaryLog.SelectedEntry.FlashBankNumber;
                ExecuteGetEventLog(vm, logIndex, flashBankNumber);
            },
            vm => (vm != null) && (vm.Connection.State != SgConnectionState.Listening) && vm.SummaryLog?.SelectedEntry?.EventLogIndex > 0);

        #endregion

        #region Summary Log
        /// <summary>
        /// Builds the report from the SummaryLog already held by the device, without reading the
        /// unit again. It is enabled as soon as that log is non-null.
        /// </summary>
        public static ICommand ShowSummaryReport = new WpfUiRelayCommand<Sg1000Device>("Show Summary Report",
            "Get the event log for the currently active fault",
            vm => ExecuteGetSummaryLog(vm), vm => vm?.SummaryLog != null);

        /// <summary>
        /// Reads first, then opens a new SummaryLog window bound to the same device, so the window
        /// starts with the freshly read data.
        /// </summary>
        public static ICommand GetSummaryLog = new WpfUiRelayCommand<Sg1000Device>("Get Summary Log",
            "Get the summary log from the connected unit",
            vm =>
            {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                vm.ReadSummaryLog();
                var summaryLog = new SummaryLog();
                summaryLog.DataContext = vm;
                summaryLog.Show();
                Mouse.OverrideCursor = null;
            },
            vm => vm != null && (vm.Connection?.State != SgConnectionState.Listening));

        /// <summary>
        /// Re-reads in place without opening a window. Unlike most other commands it stays enabled
        /// while Listening, as well as while Connecting, Connected, or whenever IsConnected is
        /// true.
        /// </summary>
        public static ICommand RefreshSummaryLog = new WpfUiRelayCommand<Sg1000Device>("Refresh Summary Log",
            "Get the summary log from the connected unit",
            vm =>
            { 
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                vm.ReadSummaryLog();
                Mouse.OverrideCursor = null;
            },
            vm => vm != null && ((vm.Connection?.State == SgConnectionState.Listening)||(vm.Connection?.State == SgConnectionState.Connecting)||(vm.Connection?.State == SgConnectionState.Connected)||(vm.Connection?.IsConnected == true)));

        /// <summary>
        /// Exports each summary entry that has an event log to its own PDF, then exports the
        /// summary itself. A failure on one entry is logged and the loop moves on to the next
        /// entry.
        /// </summary>
        public static ICommand SaveAllEvents =
            new WpfUiRelayCommand<Sg1000Device>("Save All Logs", "Get all event logs from the connected unit and save each as a PDF document",
                vm =>
                {
                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                    if (!Directory.Exists(vm.DataFolder))
                    {
                        Directory.CreateDirectory(vm.DataFolder);
                    }

                    // Polling stays off for the whole loop and is only restored after the summary
                    // PDF is written.
                    vm.PollingOn = false;
                    foreach (var logEntry in vm.SummaryLog.SummaryLog)
                    {
                        if (logEntry.HasEventLog)
                        {
                            try
                            {
                                var eventLog = vm.GetEventLog(logEntry.EventLogIndex, logEntry.FlashBankNumber);
                                eventLog.AppTitle = App.Title;
                                eventLog.Brand = App.brandName; 

                                // The folder and the file name are joined by plain concatenation,
                                // so DataFolder must already end in a path separator. For example,
                                // a folder ending in a backslash and a name Evt1 give that folder
                                // plus Evt1.pdf.
                                string fileName = $"{vm.DataFolder}{eventLog.DefaultFileName}.pdf";
                                // The location and serial fields are copied back onto the summary
                                // entry before the file check. Entries whose PDF already exists
                                // still receive them.
                                logEntry.UnitLocation1 = eventLog.UnitLocation1;
                                logEntry.UnitLocation2 = eventLog.UnitLocation2;
                                logEntry.SerialNumber = eventLog.SerialNumber;

                                // An event whose PDF already exists is not exported again.
                                // Repeated runs only add files for events not yet saved.
                                if (!File.Exists(fileName))
                                {
                                    var report = CreateEventLogReport(eventLog);
                                    report.ExportToPdf(fileName);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Error($"Exception in SaveAllEvents when retrieving event for summary entry {logEntry}", ex);
                            }
                        }
                    }

                    // Built after the loop, so the summary report includes the location and serial
                    // values copied onto each entry above.
                    var summaryLog = CreateSummaryLogReport(vm.SummaryLog);
                    summaryLog.DisplayName = vm.SummaryLog.DefaultFileName;
                    var dataFilename = $"{vm.DataFolder}{vm.SummaryLog.DefaultFileName}.pdf";
                    summaryLog.ExportToPdf(dataFilename);

                    vm.PollingOn = true;
                    Mouse.OverrideCursor = null;
                }, vm =>
                   vm != null && (vm.Connection?.State != SgConnectionState.Listening) && vm.SummaryLog?.SummaryLog.Count > 0);

        /// <summary>
        /// Creates the folder if it is missing and then opens it in Explorer. If creation is
        /// refused, the permission message is shown and the existence check below then shows the
        /// second message as well.
        /// </summary>
        public static ICommand OpenDataFolder =
            new WpfUiRelayCommand<Sg1000Device>("Open Data Folder", "Open the folder containing the saved logs in the file explorer",
                vm =>
                {
                    if (!Directory.Exists(vm.DataFolder))
                    {
                        try
                        {
                            Directory.CreateDirectory(vm.DataFolder);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            MessageBox.Show(vm.DataFolder + " Directory cannot be created. You do not have permission!");
                        }

                    }
                    if (Directory.Exists(vm.DataFolder))
                    {
                        Process.Start(new ProcessStartInfo { Arguments = vm.DataFolder, FileName = "explorer.exe" });
                    }
                    else
                    {
                        MessageBox.Show(vm.DataFolder + " Directory does not exist!");
                    }
                }, vm => vm != null);
        #endregion
        /// <summary>
        /// Always enabled. Opens a new SettingsDialog and does not use the view model.
        /// </summary>
        public static ICommand GetSettings = new WpfUiRelayCommand<Sg1000Device>("Get Settings Log", "Get the settings ",
           vm =>
           {
               var settingsWindow = new SettingsDialog();
               settingsWindow.Show();

           },
           vm => true);

        #region Private Methods
        /// <summary>
        /// flashBankNumber defaults to 0 for the current-fault command, which passes no bank. The
        /// report document is fully created before the window opens.
        /// </summary>
        private static void ExecuteGetEventLog(Sg1000Device vm, int eventIndex, int flashBankNumber = 0)
        {
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            // Temporarily disable polling until we are finished
            vm.PollingOn = false;
            var evt = vm.GetEventLog(eventIndex, flashBankNumber);
            evt.AppTitle = App.Title;
            evt.Brand = App.brandName;

            var report = CreateEventLogReport(evt);
            report.DisplayName = evt.DefaultFileName;

            var view = new Views.EventLog();
            view.eventslogs.DocumentSource = report;

            // Polling is resumed before the window is shown, so it does not wait for the window to
            // close.
            vm.PollingOn = true;
            view.Show();
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Works on the device's cached SummaryLog and sets the title and brand on that shared
        /// object itself. The report is shown in the same EventLog window type used for single
        /// events.
        /// </summary>
        private static void ExecuteGetSummaryLog(Sg1000Device vm)
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            // Temporarily disable polling until we are finished
            vm.PollingOn = false;

            var sumLog = vm.SummaryLog;
            sumLog.AppTitle = App.Title;
            sumLog.Brand = App.brandName;

            var report = CreateSummaryLogReport(vm.SummaryLog);
            report.DisplayName = vm.SummaryLog.DefaultFileName;

            var view = new Views.EventLog();
            view.eventslogs.DocumentSource = report;

            vm.PollingOn = true;
            view.Show();

            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// CreateDocument runs before the subreport handlers are attached. Each handler then
        /// replaces a subreport's data source with the parent's one-item list whenever that
        /// subreport prints, so subreports bind to the same message.
        /// </summary>
        private static EventLogReport CreateEventLogReport(Galtetia.Communications.Sg1000.EventLogMessage thisEvent)
        {
            var report = new EventLogReport();
            var dataSource = new List<EventLogMessage> { thisEvent };
            report.DataSource = dataSource;
            report.DefaultFileName = thisEvent.DefaultFileName;
            report.CreateDocument();

            var subreports = report.AllControls<XRSubreport>();
            foreach (var subreport in subreports)
            {
                subreport.Report.BeforePrint += (s, e) =>
                {
                    ((XtraReport)s).DataSource = report.DataSource;
                };
            }

            return report;
        }

        /// <summary>
        /// Built the same way as the event report, but no DefaultFileName is set here; callers set
        /// DisplayName instead.
        /// </summary>
        private static SummaryLogReport CreateSummaryLogReport(SummaryLogMessage summaryLog)
        {
            var report = new SummaryLogReport();
            var dataSource = new List<Galtetia.Communications.Sg1000.SummaryLogMessage> { summaryLog };
            report.DataSource = dataSource;

            report.CreateDocument();

            var subreports = report.AllControls<XRSubreport>();
            foreach (var subreport in subreports)
            {
                subreport.Report.BeforePrint += (s, e) =>
                {
                    ((XtraReport)s).DataSource = report.DataSource;
                };
            }

            return report;
        }
        #endregion
    }
}
