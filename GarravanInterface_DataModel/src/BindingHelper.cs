/*
 * Links properties by name through reflection: BindOneWay copies the source value to the target at
 * once and again on every PropertyChanged that names the source property, and Bind does this both
 * ways.
 */
using System.ComponentModel;
using System.Reflection;

namespace GarravanInterface_DataModel
{
    /// <summary> Copies a property to another when made and at each change of the source; static properties work too </summary>
    public static class BindingHelper
    {
        private const BindingFlags PROPERTY_FLAGS = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static void BindOneWay(INotifyPropertyChanged source, string sourceProperty, object target, string targetProperty)
        {
            // Lookup includes non-public and static properties; a name that is not found gives
            // null and fails at the first SetValue.
            var tSourceProperty = source.GetType().GetProperty(sourceProperty, PROPERTY_FLAGS);
            var tTargetProperty = target.GetType().GetProperty(targetProperty, PROPERTY_FLAGS);

            tTargetProperty.SetValue(target, tSourceProperty.GetValue(source));
            source.PropertyChanged += (tSender, tArgs) =>
            {
                if (tArgs.PropertyName == sourceProperty)
                {
                    tTargetProperty.SetValue(target, tSourceProperty.GetValue(source));
                }
            };
        }

        public static void Bind(INotifyPropertyChanged source, string sourceProperty, INotifyPropertyChanged target, string targetProperty)
        {
            BindOneWay(source, sourceProperty, target, targetProperty);
            // The two-way link stays finite only where setters raise PropertyChanged on a real
            // change alone, as the shown CarIsUnlocked and PiIsActive setters do.
            BindOneWay(target, targetProperty, source, sourceProperty);
        }
    }
}
