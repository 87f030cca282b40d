namespace Autodesk.IopManaged;

using Autodesk.Inventor.IPC;

/// <summary>
/// Singleton module class used as an interface from the Inventor world to the managed world.
/// </summary>
public static class ModuleInterface
{
	/// <summary>
	/// Initializes the Inventor Ole Process Managed part.
	/// </summary>
	/// <returns>Nominally true.  Not used.</returns>
	public static bool Initialize()
	{
		// Each factory's constructor registers itself, so the new instances are not kept. The
		// return value is always true.
		new IOPxBOMEditorCommTermFactory();
		new IOPxGlobalBOMMessageCommTermFactory();
		new IOPxXtraTreeListCommTermFactory();
		new IOPxValueListEditorCommTermFactory();

		return true;
	}
} // class ModuleInterface
