/*
 * Checks by reflection that every ViewModelBase descendant in the Valdeto.Mig.Model namespace
 * raises PropertyChanged exactly once, with the property's own name, when a writable property
 * changes, and not again when the same value is set a second time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Valdeto.Mig.Common;
using Valdeto.Mig.Model;
using Xunit;

namespace Security.Tests
{
    public class ModelTests
    {
        [Fact]
        public void M1_EveryModelClassRaisesPropertyChangedOnChangeOnly()
        {
            var types = typeof(ClientInfo).Assembly.GetTypes()
                .Where(t => t.Namespace == "Valdeto.Mig.Model" && typeof(ViewModelBase).IsAssignableFrom(t)).ToList();
            // Adding a model class changes this count, so the test has to be updated on purpose.
            Assert.Equal(13, types.Count);
            foreach (var type in types)
            {
                var model = (ViewModelBase)Activator.CreateInstance(type);
                var names = new List<string>();
                model.PropertyChanged += (s, e) => names.Add(e.PropertyName);
                foreach (var property in type.GetProperties().Where(p => p.CanWrite))
                {
                    object value = NewValue(property.PropertyType, property.GetValue(model));
                    names.Clear();
                    property.SetValue(model, value);
                    // The second assignment repeats the value, so a setter that raises without
                    // comparing would record the name twice.
                    property.SetValue(model, value);
                    Assert.True(names.SequenceEqual(new[] { property.Name }), type.Name + "." + property.Name + ": " + string.Join(",", names));
                }
            }
        }

        /// <summary>
        /// Builds a value that differs from current: ints add 1, bools flip, dates move a day,
        /// other types get a fresh instance.
        /// </summary>
        private static object NewValue(Type type, object current)
        {
            if (type == typeof(string)) return "value";
            if (type == typeof(int)) return (int)current + 1;
            if (type == typeof(bool)) return !(bool)current;
            if (type == typeof(Guid)) return Guid.NewGuid();
            if (type == typeof(DateTime)) return ((DateTime)current).AddDays(1);
            if (type.IsEnum) return Enum.ToObject(type, 1);
            if (type == typeof(InstanceContext)) return new InstanceContext(new object());
            return Activator.CreateInstance(type);
        }
    }
}
