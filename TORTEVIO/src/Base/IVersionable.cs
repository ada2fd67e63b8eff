/*
 * Contract for any type that can report its BuildVersion through getVersion.
 */
namespace TORTEVIO.Base
{
  public interface IVersionable
  {
    BuildVersion getVersion();
  }
}
