// TEMPORARY (helper h7): MISAZO.Utility.DlgVoidVoid belongs to issue 4's MISAZO.Utility delegates and
// is not on this branch yet. Delete this file when that definition is merged in.
namespace MISAZO.Utility
{
	public delegate void DlgVoidVoid();
}
