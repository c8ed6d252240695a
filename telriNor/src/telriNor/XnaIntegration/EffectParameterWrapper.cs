/*
 * Wires an object's fields to an XNA Effect by reflection, matching each field's name to a
 * parameter or technique name. Fields of a wrapper subclass type receive a wrapper initialised
 * with the matching parameter; a null field gets a newly constructed wrapper. Plain
 * EffectParameter and EffectTechnique fields are assigned directly, and fields of any other type
 * are left untouched.
 */
namespace telriNor.XnaIntegration
{
  using System;
  using System.Reflection;
  using Microsoft.Xna.Framework.Graphics;

  public abstract class EffectParameterWrapper
  {
    protected EffectParameter param;

    public void Init(EffectParameter param)
    {
      this.param = param;
    }

    public static void BindParameters(object obj, Effect effect)
    {
      // Private fields declared on base classes are not returned by this lookup, so those fields
      // are never bound.
      FieldInfo[] fields = obj.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

      foreach(FieldInfo field in fields)
      {
        if (field.FieldType.IsSubclassOf(typeof(EffectParameterWrapper)))
        {
          var v = (EffectParameterWrapper)field.GetValue(obj);

          if (v==null)
          {
            // The wrapper type needs a public parameterless constructor; without one, ctor is null
            // and the Invoke call throws.
            var ctor = field.FieldType.GetConstructor(Type.EmptyTypes);
            v = (EffectParameterWrapper)ctor.Invoke(null);
          }

          var param = effect.Parameters[field.Name];
          v.Init(param);
          field.SetValue(obj, v);
        }
        else if(field.FieldType==typeof(EffectParameter))
        {
          var param = effect.Parameters[field.Name];
          field.SetValue(obj, param);
        }
        else if (field.FieldType == typeof(EffectTechnique))
        {
          var et = effect.Techniques[field.Name];
          field.SetValue(obj, et);
        }
      }
    }

  }
}
