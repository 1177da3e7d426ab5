/*
 * Tests the WindowVM view-model base. It covers values stored by property name with change
 * notification on every set. It also covers the saving of properties marked RestorableProperty,
 * either into a VMStateCache or into a config dictionary and back, and the version check that
 * decides whether saved state is applied. Finally it covers RelayCommand delegates and the
 * interrupt command.
 */
using System.ComponentModel;
using System.Globalization;
using BrivoLin.Utils;
using BrivoLin.ViewModels;
using BrivoLin.ViewModels.Utils;
using Xunit;

namespace TORLENIX.RevitConnector.Tests.BrivoLin
{
    public class BrivoLinTests
    {
        private class ProbeVM : WindowVM
        {
            /// <summary>
            /// Name is stored through a lambda selector, and NameByString reads the same slot by
            /// its string name.
            /// </summary>
            public string Name { get => PropertyValue(() => Name); set => SetPropertyValue(() => Name, value); }
            public string NameByString => PropertyValue<string>("Name");
            /// <summary>
            /// Unset is never written, so reading it is expected to give default(int), which is 0.
            /// </summary>
            public int Unset => PropertyValue<int>("Unset");

            /// <summary>
            /// Only Mask is restorable here; Name is not, so Name is expected to be left out of
            /// saved state.
            /// </summary>
            [RestorableProperty]
            public long Mask { get => PropertyValue<long>(nameof(Mask)); set => SetPropertyValue(nameof(Mask), value); }

            /// <summary>
            /// The restorable version follows Version, so a test can set the version a view model
            /// reports.
            /// </summary>
            public override string RestorableUserConfigVersion => Version;
            public string Version { get; set; } = string.Empty;
        }

        [Fact]
        public void ValuesAreKeptByNameAndEverySetNotifies()
        {
            var vm = new ProbeVM();
            var changed = new List<string>();
            vm.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            Assert.Equal(0, vm.Unset);
            Assert.Null(vm.Name);
            vm.Name = "a";
            // The same value is set twice and two notifications are expected, so setting a value
            // does not check it for equality.
            vm.Name = "a";

            Assert.Equal("a", vm.NameByString);
            Assert.Equal(new[] { "Name", "Name" }, changed);
        }

        [Fact]
        public void CachedStateRestoresOnlyRestorableProperties()
        {
            var cache = new VMStateCache();
            var first = new ProbeVM { Name = "kept out", Mask = 5 };
            cache.SaveState(first, "vm", first.GetRestorableState());
            // The cached state was taken before this change, so second must get 5, not 9; the
            // snapshot is expected to be independent of later sets.
            first.Mask = 9;

            var second = new ProbeVM();
            Assert.True(cache.GetRestorableState(second, "vm", out var version, out var state));
            second.ApplyRestorableState(state, version);

            Assert.Equal(5, second.Mask);
            // Name is not restorable, so it stays null on the new instance.
            Assert.Null(second.Name);
        }

        private class ConfigVM : WindowVM
        {
            [RestorableProperty]
            public string Text { get => PropertyValue<string>(nameof(Text)); set => SetPropertyValue(nameof(Text), value); }
            [RestorableProperty]
            public DayOfWeek Day { get => PropertyValue<DayOfWeek>(nameof(Day)); set => SetPropertyValue(nameof(Day), value); }
            [RestorableProperty]
            public float Ratio { get => PropertyValue<float>(nameof(Ratio)); set => SetPropertyValue(nameof(Ratio), value); }
            /// <summary>
            /// Child is read-only and marked RestorableProperty(true); its own restorable Mask is
            /// expected to be saved and restored along with the parent.
            /// </summary>
            [RestorableProperty(true)]
            public ProbeVM Child { get; } = new ProbeVM();
        }

        [Fact]
        public void StateWrittenToConfigIsRestoredFromIt()
        {
            var builder = new RestorableStringValueBuilder();
            var saved = new ConfigVM { Text = string.Empty, Day = DayOfWeek.Friday, Ratio = 1.5f };
            saved.Child.Mask = 4;
            var culture = CultureInfo.CurrentCulture;
            // The config is written under a culture whose decimal separator is a comma and read
            // back under the original culture, so 1.5f must still come back as 1.5.
            var commaCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            commaCulture.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo.CurrentCulture = commaCulture;
            Dictionary<string, object> config;
            try { config = saved.GetRestorableState().ValuesForConfig(saved, builder); }
            finally { CultureInfo.CurrentCulture = culture; }

            // Text starts as "x" and must be overwritten by the saved empty string; an empty
            // string is written, unlike null (see the next test).
            var vm = new ConfigVM { Text = "x" };
            var state = new VMState();
            state.InitFromConfig(vm, builder, config);
            state.ApplyTo(vm);

            // Child.Mask is compared as 4L because Mask is a long.
            Assert.Equal((string.Empty, DayOfWeek.Friday, 1.5f, 4L), (vm.Text, vm.Day, vm.Ratio, vm.Child.Mask));
        }

        [Fact]
        public void NullTextIsLeftOutOfTheConfigAndTheRestIsWritten()
        {
            var saved = new ConfigVM { Day = DayOfWeek.Friday };
            var config = saved.GetRestorableState().ValuesForConfig(saved, new RestorableStringValueBuilder());
            // A null Text is left out of the config entirely, while the enum is written by its
            // name.
            Assert.False(config.ContainsKey(nameof(ConfigVM.Text)));
            Assert.Equal("Friday", config[nameof(ConfigVM.Day)]);
        }

        [Fact]
        public void StateOfALaterVersionIsNotApplied()
        {
            var saved = new ProbeVM { Mask = 7 }.GetRestorableState();
            var vm = new ProbeVM { Version = "1" };

            // State labelled "2" is ignored by a view model reporting "1", so Mask stays 0; the
            // matching label "1" applies it.
            vm.ApplyRestorableState(saved, "2");
            Assert.Equal(0, vm.Mask);
            vm.ApplyRestorableState(saved, "1");
            Assert.Equal(7, vm.Mask);
        }

        [Fact]
        public void RelayCommandRunsItsDelegates()
        {
            object received = null;
            var command = new RelayCommand(p => received = p, p => p is string);

            // The predicate accepts only strings, so the int 1 is refused.
            Assert.False(command.CanExecute(1));
            Assert.True(command.CanExecute("x"));
            command.Execute("x");
            Assert.Equal("x", received);
            // Without a predicate, CanExecute is expected to be true, even for null.
            Assert.True(new RelayCommand(p => { }).CanExecute(null));
        }

        [Fact]
        public void InterruptCommandMarksTheWindowAndCallsBack()
        {
            var vm = new ProbeVM();
            int calls = 0;
            vm.InterruptExecutedAction = p => calls++;

            vm.InterruptCommand.Execute("1");

            Assert.True(vm.Interrupted);
            // One execution with the parameter "1" is expected to leave InterruptId at 1 and to
            // call the callback once.
            Assert.Equal(1, vm.InterruptId);
            Assert.Equal(1, calls);
        }
    }
}
