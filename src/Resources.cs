/*
 * Empty public class holding only a parameterless constructor.
 */
namespace TELTATRO.FilePackageKit{
	public class Resources{
		public Resources (){
		}
	}
}
