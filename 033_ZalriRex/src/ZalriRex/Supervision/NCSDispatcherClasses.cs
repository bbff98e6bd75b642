namespace ZalriRex.Supervision
{
	/// <summary>
	/// Defines the actions made to a supervision group
	/// </summary>
	public enum DisptacherAction
	{ 
		/// <summary>
		/// Adds a new member to the group
		/// </summary>
		Add,
		/// <summary>
		/// Removes a member from the group
		/// </summary>
		Remove,
		/// <summary>
		/// Performs a refresh on group members
		/// </summary>
		Update
	};

	/// <summary>
	/// Defines the type of object stored in the group
	/// </summary>
	public enum DispatcherType
	{
		/// <summary>
		/// A single object is sent to the situation room, sents individual events for each: add, remove or update
		/// </summary>
		SingleValue,
		/// <summary>
		/// An array of structures or objects is sent with a join and array event (db_SupJoin or db_SupArray) 
		/// </summary>
		ArrayValue
	};
}
