/*
 * Clothing choices for a character, including one layered shirt combination.
 */
namespace telriNor.CharacterAnimation
{
  public enum ClothingModel
  {
    LongSleeveShirt,
    TShirt,
    TShirtOverLongSleeveShirt
  }
}
