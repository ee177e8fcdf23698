/*
 * Two cached operation kinds, Audit and Configuration, with implicit values 0 and 1.
 */
namespace Brarovo.Front.Api.EfstaSk.LocalStorage
{
  public enum CachedOperationType
  {
    Audit,
    Configuration
  }
}
