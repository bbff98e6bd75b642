/*
 * Declares the contracts the agenda classes rely on: pluggable agenda links that raise add, update
 * and remove events and open connections, connection handles, notification targets for appointment
 * changes, geocoding providers, the appointment shape Schedule reads, and occupation levels.
 * Configuration creates links and geocoders by type name and calls them through these interfaces.
 */
using System;
using System.Collections.Specialized;
using System.Text;


namespace Belnolia.Agenda
{
    /// <summary>
    /// Signature of the link events; it carries the raising link and the affected appointment.
    /// </summary>
    public delegate void AgendaItemDelegate(IAgendaLink context, Appointment item);

	public interface IAgendaLink : IDisposable
	{
		event AgendaItemDelegate AgendaItemAdded;
		event AgendaItemDelegate AgendaItemUpdated;
		event AgendaItemDelegate AgendaItemRemoved;
		
		bool Load(string configFile);
		bool Start();
		void Unload();

        void DumpHtmlStatus(StringBuilder sb);	

		/// <summary>
		/// Configuration reads a null result as "not handled here" and moves on to the next loaded
		/// link.
		/// </summary>
		IAgendaConnection OpenConnection(string context, string element);
        void CloseConnection(IAgendaConnection connection);
        void KeepAlive();

        string ContextId { get; }
	}

	public interface IAgendaConnection : IDisposable
	{
        string Element { get; }
	}
    public interface IMailboxConnection: IDisposable
	{
        string Element { get; }
	}

    public interface IInfoTarget
    {
        void AppointmentAdded();
        void AppointmentDeleted();
        void AppointmentChanged();
    }

	public interface IQuotaManager : IInfoTarget
	{
		bool Load(object adminContext, NameValueCollection settings);
		bool Start();
		void Unload();
		/// <summary>
		/// The new modifier redeclares the IInfoTarget notifications on this interface.
		/// </summary>
		new void AppointmentAdded();
		new void AppointmentDeleted();
		new void AppointmentChanged();
	}

    public interface IGeoLocalization 
    {
	    Location [] FindLocation(string display);
        Location [] FindLocation(string addressLine, string postalCode, string city);
        Location[] FindLocation(string addressLine, string postalCode, string city, string country);
        Location[] FindLocation(Location location);
        bool GeoCodeLocation(Location location);
    }

    public interface IAppointment
    {
        string Id { get; }
        string MemberId { get; set; }
        string Title { get; set; }
        string Description { get; set; }
        bool Dummy { get; }
        DateTime StartTime { get; set; }
        DateTime EndTime { get; set; }
    }

    /// <summary>
    /// Levels run from lightest to heaviest; Schedule assigns Free through Busy from percentage
    /// thresholds and never assigns Label. UnderOccupied has the same value as Light.
    /// </summary>
    public enum ScheduleOccupationLevel
    {
        Free = 0,
        Light = 1,
        Medium = 2,
        Heavy = 3,
        Busy = 4,
        /// <summary>
        /// A slot held by a labelled period rather than rated by occupation.
        /// </summary>
        Label = 5,
        /// <summary>
        /// A lightly occupied slot, the one to fill first.
        /// </summary>
        UnderOccupied = Light,
    }
}
