/*
 * Adds no members; lets Lang expose Properties.Resources through an instance.
 */
namespace BrireTo.SDK.MimeMex
{
  public class ResourceProxy : MimeMex.Properties.Resources
  {
  }
}
