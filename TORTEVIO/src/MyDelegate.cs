/*
 * Callback taking one object by reference, so it can replace it.
 */
namespace TORTEVIO {
  public delegate void MyDelegate(ref object p);
}
