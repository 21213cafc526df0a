using System;
using System.Reflection;

/// <summary>
/// Reflection-based deep copy for types with a public parameterless constructor; public properties
/// and public fields are copied one by one, recursing into reference values.
/// </summary>
public abstract class CDeepCloner : ICloneable
{
    /// <summary>
    /// Strings and value types are returned as they are, since copying them gains nothing; null
    /// stays null.
    /// </summary>
    private object Clone(object vObj)
    {
        // if object has value copy type, return this object 
        if (vObj == null || vObj.GetType().IsValueType || vObj.GetType() == System.Type.GetType("System.String"))
            return vObj;
        object retval = Activator.CreateInstance(vObj.GetType());
        // override value's properties
        foreach (PropertyInfo pi in retval.GetType().GetProperties())
        {
            // A cloneable value, such as an array, clones itself; a null value takes the branch
            // below and stays null.
            if(pi.GetValue(vObj, null) is ICloneable)
            {
                ICloneable cloneable = (ICloneable)pi.GetValue(vObj, null);
                pi.SetValue(retval, cloneable.Clone(), null);
            }
            else
            {
                // Every public property must have a setter, or SetValue throws for that property.
                pi.SetValue(retval, Clone(pi.GetValue(vObj, null)), null);
            }
        }
        // Only public instance fields are listed, so the private m_ fields in derived classes are
        // copied only through their properties.
        foreach (FieldInfo fi in retval.GetType().GetFields())
        {
            if (fi.GetValue(vObj) is ICloneable)
            {
                ICloneable cloneable = (ICloneable)fi.GetValue(vObj);
                fi.SetValue(retval, cloneable.Clone());
            }
            else
            {
                fi.SetValue(retval, Clone(fi.GetValue(vObj)));
            }
        }
         return retval;
    }
    public object Clone()
    {
        // Returns a new object of the runtime type, so callers cast it back, for example to
        // Profile.
        return Clone(this);
    }
}
