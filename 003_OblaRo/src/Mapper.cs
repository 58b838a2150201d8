/*
 * Copies values from one object to another by reflection, matching public fields and properties by
 * member name. A source field may fill a destination field or property, and a source property may
 * fill a destination property or field. All fields are handled before all properties, and an
 * optional callback runs last.
 */
using System;
using System.Linq;
using System.Reflection;

namespace OblaRo
{
    public class Mapper
    {
        public static void MapObjects<S, D>(S Source, D Destination, Action<S, D> OptionalCustomAction = null)
        {
            // Uses the compile-time generic types rather than the runtime types. If S is a base
            // type, members that exist only on the derived object are not copied.
            var sType = typeof(S);
            var dType = typeof(D);

            var sProperties = sType.GetProperties();
            var dProperties = dType.GetProperties();

            var sFields = sType.GetFields();
            var dFields = dType.GetFields();

            SyncObjects(Source, Destination, sProperties, dProperties, sFields, dFields);

            // Runs after all reflection copying, so it can override or add to any mapped value.
            if (OptionalCustomAction != null)
            {
                OptionalCustomAction(Source, Destination);
            }
        }

        private static void SyncObjects<S, D>(S Source, D Destination, PropertyInfo[] SProperties, PropertyInfo[] DProperties, FieldInfo[] SFields,
            FieldInfo[] DFields)
        {
            foreach (var fromField in SFields)
            {
                try
                {
                    // First throws when no name matches. The empty catch then moves on to the next
                    // attempt, so missing members are skipped silently.
                    FieldInfo dField = DFields.First(x => x.Name == fromField.Name);
                    // Only the short type Name is compared. For example, List<int> and
                    // List<string> are both "List`1", so they pass this check, and the SetValue
                    // that follows throws inside the try.
                    if (fromField.FieldType.Name == dField.FieldType.Name)
                    {
                        var tempField = fromField.GetValue(Source);
                        dField.SetValue(Destination, tempField);
                        // continue skips the property fallback once the field copy succeeds. A
                        // failure, or a type-name mismatch, falls through to that fallback.
                        continue;
                    }
                }
                catch (Exception e)
                {
                }

                try
                {
                    PropertyInfo dProp = DProperties.First(x => x.Name == fromField.Name);
                    if (fromField.FieldType.Name == dProp.PropertyType.Name)
                    {
                        var tempField = fromField.GetValue(Source);
                        dProp.SetValue(Destination, tempField);
                        continue;
                    }
                }
                catch (Exception e)
                {
                }
            }

            // This loop runs after the field loop. If a source field and a source property target
            // the same destination member, the property's value is the one that remains.
            foreach (var FromProperty in SProperties)
            {
                try
                {
                    PropertyInfo dProp = DProperties.First(x => x.Name == FromProperty.Name);
                    if (FromProperty.PropertyType.Name == dProp.PropertyType.Name)
                    {
                        var temp = FromProperty.GetValue(Source);
                        // A destination property without a setter throws here. The exception is
                        // swallowed, and the code then tries a same-named destination field.
                        dProp.SetValue(Destination, temp);
                        continue;
                    }
                }
                catch (Exception e)
                {
                }
                try
                {
                    FieldInfo dField = DFields.First(x => x.Name == FromProperty.Name);
                    if (FromProperty.PropertyType.Name == dField.FieldType.Name)
                    {
                        var temp = FromProperty.GetValue(Source);
                        dField.SetValue(Destination, temp);
                        continue;
                    }
                }
                catch (Exception e)
                {
                }
            }
        }
    }
}
