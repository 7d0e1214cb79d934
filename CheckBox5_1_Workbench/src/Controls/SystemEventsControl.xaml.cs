/*
 * Shows system-log events in a data grid, newest first. SetDataSource reads all event models from
 * DbInterface, keeps the SystemLog ones, turns each into a SystemEventsDisplay row and caches the
 * list. The start-up order is BeginInitialize to disable the grid, Initialize to load, then
 * EndInitialize to bind and enable it. Afterwards Update reloads and rebinds when a notification
 * names this control's type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CheckBox5_1_Workbench;
using CheckBox5_1_Workbench.Data;
using Infragistics.Windows.DataPresenter;

namespace CheckBox5_1_Workbench.Controls;

/// <summary>
/// Interaction logic for SystemEventsControl.xaml
/// </summary>
public partial class SystemEventsControl : IDataUpdatedReceiver, IAsyncInitializer {
    public SystemEventsControl() {
        InitializeComponent();
    }

    /// <summary>
    /// Null until SetDataSource first runs; each reload replaces it with a new list.
    /// </summary>
    private IEnumerable<SystemEventsDisplay> _systemEventsList;

    /// <summary>
    /// Several matching types in one notification still cause only one reload, because the loop
    /// just sets a flag.
    /// </summary>
    public void Update(Type[] updatedData, object args) {
        var changed = false;
        foreach (var type in updatedData) {
            if (type == typeof(SystemEventsControl)) {
                changed = true;
            }

        }

        if (changed) {
            SetDataSource();
            systemEventsGrid.DataSource = _systemEventsList;
        }
    }
    
    public void Initialize()  {
        SetDataSource();
    }
    private void SetDataSource() {
      var eventsModel = DbInterface.GetEventModelList().OrderByDescending(item=>item.TimestampUTC).Where(item => item.EventType == EventType.SystemLog).Select(item => {
          var entry = new SystemEventsDisplay();
          // The stored text is local time despite the property name, e.g. 12:00:00 UTC shows as
          // 14:00:00 in a UTC+2 zone.
          entry.TimeStampUTC = item.TimestampUTC.ToLocalTime().ToString("yyyy.MM.dd HH:mm:ss");
          entry.Param1 = item.Param1;
          entry.Param2 = item.Param2;
          entry.Param3 = item.Param3;
          entry.Param4 = item.Param4;
          entry.Param5 = item.Param5;
          entry.Param6 = item.Param6;
          entry.Param7 = item.Param7;
          entry.Param8 = item.Param8;
          entry.LoggedInUser = item.Username;
          return entry;
        }) ;
      // ToList runs the query once, so the grid binds to a fixed snapshot rather than re-reading
      // the database on each enumeration.
      this._systemEventsList = eventsModel.ToList();
    }

    public void BeginInitialize() {
        systemEventsGrid.IsEnabled = false;
    }

    public void EndInitialize()
    {
        // Needs Initialize to have filled _systemEventsList first, or the grid gets a null source.
        systemEventsGrid.DataSource = _systemEventsList;
        systemEventsGrid.AutoFit = true;
        systemEventsGrid.IsEnabled = true;
        // Only the TORVEDEX level sees all ten columns; others see time, user and Param1 as the event.
        if (Context.RuntimeContext.Authorization.Userlevel != USERLEVEL.TORVEDEX)
        {
            // The indices assume fields follow the SystemEventsDisplay property order: 0
            // timestamp, 1 user, 2 Param1, 3 to 9 Param2 through Param8.
            systemEventsGrid.FieldLayouts[0].Fields[0].Width = new FieldLength(200);
            systemEventsGrid.FieldLayouts[0].Fields[1].Width = new FieldLength(200);
            // Star width gives the Event column whatever space the two 200-wide columns leave.
            systemEventsGrid.FieldLayouts[0].Fields[2].Width = new FieldLength(1,FieldLengthUnitType.Star);
            systemEventsGrid.FieldLayouts[0].Fields[3].Visibility = System.Windows.Visibility.Hidden;
            systemEventsGrid.FieldLayouts[0].Fields[4].Visibility = System.Windows.Visibility.Hidden;
            systemEventsGrid.FieldLayouts[0].Fields[5].Visibility = System.Windows.Visibility.Hidden; 
            systemEventsGrid.FieldLayouts[0].Fields[6].Visibility = System.Windows.Visibility.Hidden;
            systemEventsGrid.FieldLayouts[0].Fields[7].Visibility = System.Windows.Visibility.Hidden;
            systemEventsGrid.FieldLayouts[0].Fields[8].Visibility = System.Windows.Visibility.Hidden;
            systemEventsGrid.FieldLayouts[0].Fields[9].Visibility = System.Windows.Visibility.Hidden;
            systemEventsGrid.FieldLayouts[0].Fields[0].Label = "Timestamp";
            systemEventsGrid.FieldLayouts[0].Fields[1].Label = "User";
            systemEventsGrid.FieldLayouts[0].Fields[2].Label = "Event";   
        }
    }

    /// <summary>
    /// Row type for the grid; every value is a string, so the timestamp arrives already formatted.
    /// </summary>
    public class SystemEventsDisplay {
        public string TimeStampUTC { get; set; }
        public string LoggedInUser { get; set; }
        public string Param1 { get; set; }
        public string Param2 { get; set; }
        public string Param3 { get; set; }
        public string Param4 { get; set; }
        public string Param5 { get; set; }
        public string Param6 { get; set; }
        public string Param7 { get; set; }
        public string Param8 { get; set; }
        
        }
}
