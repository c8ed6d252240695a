/*
 * Two-valued gender choice in the character animation namespace.
 */
namespace telriNor.CharacterAnimation
{
  public enum Gender
  {
    Male, Female
  }
}
