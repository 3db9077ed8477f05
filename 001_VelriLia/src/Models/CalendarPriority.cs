namespace VelriLia.Models;

public enum CalendarPriority { Low, Normal, High }

/// <summary>Completion state of a calendar task.</summary>
public enum CalendarStatus { Pending, Completed }
