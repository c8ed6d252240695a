/*
 * Up-axis choices for the COLLADA object model: X, Y or Z.
 */
namespace telriNor.CharacterAnimation.ImportExport.ColladaObjectModel
{
  enum ColladaUpAxis
  {
    X_UP, Y_UP, Z_UP
  }
}
