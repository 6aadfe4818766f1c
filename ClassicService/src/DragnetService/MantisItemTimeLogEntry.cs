using System;

namespace ClassicService.DragnetService
{
    /// <summary>
    /// An entry in the time log 
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.vendor.example/schemas/dragnet")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(MantisItemTimeLogEntryFullDetail))]
    public class MantisItemTimeLogEntry
    {
        public int TimeLogEntryID;
        public int TimeLogUID;
        public DateTime TimeLogDate;
        public int TimeLogDurationValue;
        public int TimeLogDurationUnitID;
        /// <summary>
        /// Stored separately from the value and unit so a total is available without converting
        /// units; nothing here keeps it in step with TimeLogDurationValue.
        /// </summary>
        public int TimeLogDurationTotalMinutes;
        public int TimeLogTypeID;
        public string TimeLogComment;
    }

    /// <summary>
    /// An entry in the time log -- including human-readable strings for date and duration
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.vendor.example/schemas/dragnet")]
    public class MantisItemTimeLogEntryFullDetail : MantisItemTimeLogEntry
    {
        public string TimeLogUserLogin;
        public string TimeLogDateDisplay;
        public string TimeLogDurationDisplay;
        /// <summary>
        /// The display strings are set here for the reader; nothing in this class derives them from
        /// the numeric fields.
        /// </summary>
        public string TimeLogDurationUnitDisplay { get; set; }
        public string TimeLogTypeDisplay { get; set; }
        public int StatusCode{ get; set; }
    }
}
