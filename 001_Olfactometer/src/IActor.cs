using System;

namespace Olfactometer
{

	/// <summary>
	/// describes an actor that executes comamnds from the evo process.
	/// The Actor needs to fire <see cref="CommandEvent"/> once it is finished executing a command  
	/// </summary>
	public interface IActor
    {

		/// <summary>
		/// will be triggered as soon as a command has comepleted
		/// </summary>
		event EventHandler<CommandEventArgs> CommandEvent;



    }

}
