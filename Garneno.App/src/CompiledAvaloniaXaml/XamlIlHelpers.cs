/*
 * Builds property descriptors that let Avalonia's binding layer read, and in many cases write,
 * members of the application's view models and a few framework types through typed delegates
 * instead of reflection. Each descriptor is a ClrPropertyInfo holding four things: a property
 * name, a getter that casts the incoming object to one concrete type, an optional setter, and the
 * declared property type. Every public accessor creates its descriptor on the first call, stores
 * it in a dedicated static field, and returns that same instance afterwards. No call order is
 * required, and repeat lookups cost only a null check. Some getters go through small static
 * PropertyFactory helpers that do the cast-and-read and return the value boxed as object.
 */
namespace CompiledAvaloniaXaml
{
    internal partial class XamlIlHelpers
    {
        /// <summary>
        /// Cache for the ConfirmButtonText descriptor; it stays null until SetterPropertyInfo runs
        /// once. Each PropertyN field below pairs with exactly one accessor method in the same way.
        /// </summary>
        static Avalonia.Data.Core.IPropertyInfo Property0;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo()
        {
            // On the first call Property0 is null, so execution falls through and builds the
            // descriptor. Every later call finds it set and returns the identical object, so two
            // calls yield references that compare equal.
            if (Property0 != null)
                return Property0;
            // The getter casts the target to SessionReplaceConfirmDialogViewModel, so any other
            // object type raises InvalidCastException instead of yielding null. The null third
            // argument supplies no setter, which leaves ConfirmButtonText readable only, and
            // typeof(string) records its declared type.
            Property0 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "ConfirmButtonText",
                target => (((global::Garneno.App.ViewModels.SessionReplaceConfirmDialogViewModel)(target)).ConfirmButtonText),
                null
                , typeof(string));
            return Property0;
        }
        static Avalonia.Data.Core.IPropertyInfo Property1;
        /// <summary>
        /// Casts its argument and returns ConfirmCommand boxed as object; the getter lambda in
        /// SetterCommandEventPropertyInfo only forwards to it. A null argument survives the cast as
        /// null and then throws NullReferenceException when the member is read.
        /// </summary>
        static object PropertyFactory1(object a) => ((global::Garneno.App.ViewModels.SessionReplaceConfirmDialogViewModel)a).ConfirmCommand;
        public static Avalonia.Data.Core.IPropertyInfo SetterCommandEventPropertyInfo()
        {
            if (Property1 != null)
                return Property1;
            // Describes ConfirmCommand as a read-only member and records the toolkit's
            // IRelayCommand interface as its declared type, so consumers learn the interface type
            // and not whatever object the getter actually returns.
            Property1 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "ConfirmCommand",
                target => PropertyFactory1(target)
                , null
                , typeof(CommunityToolkit.Mvvm.Input.IRelayCommand)
                );
            return Property1;
        }
        static Avalonia.Data.Core.IPropertyInfo Property2;
        /// <summary>
        /// Same lazy pattern for AppVersion on SettingsWindowViewModel: read-only string, and the
        /// cast fails for any target that is not that view model.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_80()
        {
            if (Property2 != null)
                return Property2;
            Property2 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "AppVersion",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).AppVersion),
                null
                , typeof(string));
            return Property2;
        }
        static Avalonia.Data.Core.IPropertyInfo Property3;
        /// <summary>
        /// Exposes ProviderTypes as IReadOnlyList&lt;string&gt;. With no setter the descriptor can
        /// hand out the list but cannot replace it on the view model.
        /// </summary>
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_81()
        {
            if (Property3 != null)
                return Property3;
            Property3 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "ProviderTypes",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).ProviderTypes),
                null
                , typeof(System.Collections.Generic.IReadOnlyList<string>));
            return Property3;
        }
        static Avalonia.Data.Core.IPropertyInfo Property4;
        /// <summary>
        /// Forwarding helper for the SelectedProviderType getter; it casts to
        /// SettingsWindowViewModel and boxes the string result.
        /// </summary>
        static object PropertyFactory4(object a) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)a).SelectedProviderType;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo()
        {
            if (Property4 != null)
                return Property4;
            // Unlike the descriptors above, this one has a setter. It converts the incoming value
            // with (string), so a null value is stored as null, while a value of any non-string
            // type throws InvalidCastException before the property is touched.
            Property4 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "SelectedProviderType",
                target => PropertyFactory4(target)
                , (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).SelectedProviderType = (string)(value)
                , typeof(string));
            return Property4;
        }
        static Avalonia.Data.Core.IPropertyInfo Property5;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_82()
        {
            if (Property5 != null)
                return Property5;
            // Returns the ActiveProviderConfig object itself, typed as ProviderConfigViewModel.
            // Other descriptors in this class, such as HasApiKey, expect targets of that same
            // type.
            Property5 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "ActiveProviderConfig",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).ActiveProviderConfig),
                null
                , typeof(global::Garneno.App.ViewModels.Settings.ProviderConfigViewModel));
            return Property5;
        }
        static Avalonia.Data.Core.IPropertyInfo Property6;
        /// <summary>
        /// Casts to SettingsWindowViewModel and returns RemoveApiKeyCommand boxed; it performs no
        /// caching, so each call reads the member afresh.
        /// </summary>
        static object PropertyFactory6(object a) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)a).RemoveApiKeyCommand;
        public static Avalonia.Data.Core.IPropertyInfo SetterCommandEventPropertyInfo_83()
        {
            if (Property6 != null)
                return Property6;
            // Records the declared type as IAsyncRelayCommand<ProviderConfigViewModel>, the
            // toolkit's asynchronous command whose generic argument is the parameter type it
            // accepts. There is no setter, so the command object cannot be swapped through this
            // descriptor.
            Property6 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "RemoveApiKeyCommand",
                target => PropertyFactory6(target)
                , null
                , typeof(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<global::Garneno.App.ViewModels.Settings.ProviderConfigViewModel>)
                );
            return Property6;
        }
        static Avalonia.Data.Core.IPropertyInfo Property7;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_84()
        {
            if (Property7 != null)
                return Property7;
            // Targets ProviderConfigViewModel rather than the settings window view model; passing
            // the window view model here throws InvalidCastException. The value is a bool, boxed
            // on the way out, with no setter.
            Property7 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "HasApiKey",
                target => (((global::Garneno.App.ViewModels.Settings.ProviderConfigViewModel)(target)).HasApiKey),
                null
                , typeof(bool));
            return Property7;
        }
        static Avalonia.Data.Core.IPropertyInfo Property8;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_85()
        {
            if (Property8 != null)
                return Property8;
            // Read-only string descriptor for ActiveKeyLifecycleText on SettingsWindowViewModel.
            Property8 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "ActiveKeyLifecycleText",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).ActiveKeyLifecycleText),
                null
                , typeof(string));
            return Property8;
        }
        static Avalonia.Data.Core.IPropertyInfo Property9;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_86()
        {
            if (Property9 != null)
                return Property9;
            // Read-only bool companion to ActiveKeyLifecycleText; it reads
            // HasActiveKeyLifecycleText directly from the view model and computes nothing itself.
            Property9 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "HasActiveKeyLifecycleText",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).HasActiveKeyLifecycleText),
                null
                , typeof(bool));
            return Property9;
        }
        static Avalonia.Data.Core.IPropertyInfo Property10;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_87()
        {
            if (Property10 != null)
                return Property10;
            // Hands out the Models collection as ObservableCollection<string>. Because there is no
            // setter, changes made through the binding affect the collection's contents, never
            // which collection the view model holds.
            Property10 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "Models",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).Models),
                null
                , typeof(System.Collections.ObjectModel.ObservableCollection<string>));
            return Property10;
        }
        static Avalonia.Data.Core.IPropertyInfo Property11;
        /// <summary>
        /// Forwarding helper for PickerSelectedModel; the cast runs on every read.
        /// </summary>
        static object PropertyFactory11(object a) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)a).PickerSelectedModel;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_88()
        {
            if (Property11 != null)
                return Property11;
            // Read-write string descriptor. The setter's (string) cast accepts null and throws
            // InvalidCastException for other types.
            Property11 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "PickerSelectedModel",
                target => PropertyFactory11(target)
                , (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).PickerSelectedModel = (string)(value)
                , typeof(string));
            return Property11;
        }
        static Avalonia.Data.Core.IPropertyInfo Property12;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_89()
        {
            if (Property12 != null)
                return Property12;
            // Read-only bool for IsModelFreeForm; reading it boxes the current bool into a new
            // object each time.
            Property12 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "IsModelFreeForm",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).IsModelFreeForm),
                null
                , typeof(bool));
            return Property12;
        }
        static Avalonia.Data.Core.IPropertyInfo Property13;
        /// <summary>
        /// Forwarding helper for TypedModel, matching the PickerSelectedModel helper above but
        /// reading a different member.
        /// </summary>
        static object PropertyFactory13(object a) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)a).TypedModel;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_90()
        {
            if (Property13 != null)
                return Property13;
            // Read-write string descriptor for TypedModel, using the same null-accepting (string)
            // cast in its setter as PickerSelectedModel.
            Property13 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "TypedModel",
                target => PropertyFactory13(target)
                , (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).TypedModel = (string)(value)
                , typeof(string));
            return Property13;
        }
        static Avalonia.Data.Core.IPropertyInfo Property14;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_91()
        {
            if (Property14 != null)
                return Property14;
            // Read-only string descriptor for ModelFieldHint.
            Property14 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "ModelFieldHint",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).ModelFieldHint),
                null
                , typeof(string));
            return Property14;
        }
        static Avalonia.Data.Core.IPropertyInfo Property15;
        /// <summary>
        /// Forwarding helper that returns RefreshModelsCommand boxed as object.
        /// </summary>
        static object PropertyFactory15(object a) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)a).RefreshModelsCommand;
        public static Avalonia.Data.Core.IPropertyInfo SetterCommandEventPropertyInfo_92()
        {
            if (Property15 != null)
                return Property15;
            // Records the non-generic IAsyncRelayCommand as the declared type, unlike
            // RemoveApiKeyCommand, whose interface is generic over its parameter.
            Property15 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "RefreshModelsCommand",
                target => PropertyFactory15(target)
                , null
                , typeof(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)
                );
            return Property15;
        }
        static Avalonia.Data.Core.IPropertyInfo Property16;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_93()
        {
            if (Property16 != null)
                return Property16;
            // Read-write bool. The setter unboxes with (bool): a null value throws
            // NullReferenceException, and a boxed value of another type, even the int 1, throws
            // InvalidCastException.
            Property16 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "IsRefreshingModels",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).IsRefreshingModels),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).IsRefreshingModels = (bool)(value)
                , typeof(bool));
            return Property16;
        }
        static Avalonia.Data.Core.IPropertyInfo Property17;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_94()
        {
            if (Property17 != null)
                return Property17;
            // Read-only string descriptor for ModelHelpText.
            Property17 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "ModelHelpText",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).ModelHelpText),
                null
                , typeof(string));
            return Property17;
        }
        static Avalonia.Data.Core.IPropertyInfo Property18;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_95()
        {
            if (Property18 != null)
                return Property18;
            // Read-only string descriptor for FreeFormModelWarning.
            Property18 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "FreeFormModelWarning",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).FreeFormModelWarning),
                null
                , typeof(string));
            return Property18;
        }
        static Avalonia.Data.Core.IPropertyInfo Property19;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_96()
        {
            if (Property19 != null)
                return Property19;
            // Reads Length from a plain string target, not from a view model. For the target "abc"
            // the getter yields 3, boxed as int. A null target passes the string cast and then
            // throws NullReferenceException at .Length.
            Property19 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "Length",
                target => (((string)(target)).Length),
                null
                , typeof(int));
            return Property19;
        }
        static Avalonia.Data.Core.IPropertyInfo Property20;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_97()
        {
            if (Property20 != null)
                return Property20;
            // Read-write string descriptor for ModelRefreshStatus; the getter reads the property
            // directly without a forwarding helper.
            Property20 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "ModelRefreshStatus",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).ModelRefreshStatus),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).ModelRefreshStatus = (string)(value)
                , typeof(string));
            return Property20;
        }
        static Avalonia.Data.Core.IPropertyInfo Property21;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_98()
        {
            if (Property21 != null)
                return Property21;
            // Read-write string descriptor for LlmGlobalReasoningEffort on
            // SettingsWindowViewModel.
            Property21 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "LlmGlobalReasoningEffort",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).LlmGlobalReasoningEffort),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).LlmGlobalReasoningEffort = (string)(value)
                , typeof(string));
            return Property21;
        }
        static Avalonia.Data.Core.IPropertyInfo Property22;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_99()
        {
            if (Property22 != null)
                return Property22;
            // Targets an Avalonia BindingBase rather than a view model, and both reads and
            // replaces its Converter. The setter casts to IValueConverter, so an object that does
            // not implement it throws InvalidCastException, while null is assigned as is.
            Property22 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "Converter",
                target => (((global::Avalonia.Data.BindingBase)(target)).Converter),
                (target, value) => ((global::Avalonia.Data.BindingBase)(target)).Converter = (global::Avalonia.Data.Converters.IValueConverter)(value)
                , typeof(global::Avalonia.Data.Converters.IValueConverter));
            return Property22;
        }
        static Avalonia.Data.Core.IPropertyInfo Property23;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_100()
        {
            if (Property23 != null)
                return Property23;
            // Read-write bool for TypeAwareAnalysisEnabled, with the same unboxing rules as
            // IsRefreshingModels: null or a non-bool value throws.
            Property23 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "TypeAwareAnalysisEnabled",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).TypeAwareAnalysisEnabled),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).TypeAwareAnalysisEnabled = (bool)(value)
                , typeof(bool));
            return Property23;
        }
        static Avalonia.Data.Core.IPropertyInfo Property24;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_101()
        {
            if (Property24 != null)
                return Property24;
            // Read-write bool for AnalyzeImmediatelyOnLoad; same null and type behaviour as the
            // other bool setters here.
            Property24 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "AnalyzeImmediatelyOnLoad",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).AnalyzeImmediatelyOnLoad),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).AnalyzeImmediatelyOnLoad = (bool)(value)
                , typeof(bool));
            return Property24;
        }
        static Avalonia.Data.Core.IPropertyInfo Property25;
        /// <summary>
        /// Forwarding helper for ForeignPurposePinWarning, casting to SettingsWindowViewModel.
        /// </summary>
        static object PropertyFactory25(object a) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)a).ForeignPurposePinWarning;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_102()
        {
            if (Property25 != null)
                return Property25;
            // Read-write string descriptor; its getter goes through PropertyFactory25 while its
            // setter casts inline.
            Property25 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "ForeignPurposePinWarning",
                target => PropertyFactory25(target)
                , (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).ForeignPurposePinWarning = (string)(value)
                , typeof(string));
            return Property25;
        }
        static Avalonia.Data.Core.IPropertyInfo Property26;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_103()
        {
            if (Property26 != null)
                return Property26;
            // Exposes PurposePickers as ObservableCollection<PurposePickerItem>. The several
            // descriptors that follow target the item type instead of the window view model.
            Property26 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "PurposePickers",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).PurposePickers),
                null
                , typeof(System.Collections.ObjectModel.ObservableCollection<global::Garneno.App.ViewModels.PurposePickerItem>));
            return Property26;
        }
        static Avalonia.Data.Core.IPropertyInfo Property27;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_104()
        {
            if (Property27 != null)
                return Property27;
            // Label on PurposePickerItem, read-only. It shares its name with the FallbackChainRow
            // descriptor in Property35, but the two are separate objects with different casts, so
            // using one against the other's type throws InvalidCastException.
            Property27 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "Label",
                target => (((global::Garneno.App.ViewModels.PurposePickerItem)(target)).Label),
                null
                , typeof(string));
            return Property27;
        }
        static Avalonia.Data.Core.IPropertyInfo Property28;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_105()
        {
            if (Property28 != null)
                return Property28;
            // Read-only string descriptor for Description on PurposePickerItem.
            Property28 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "Description",
                target => (((global::Garneno.App.ViewModels.PurposePickerItem)(target)).Description),
                null
                , typeof(string));
            return Property28;
        }
        static Avalonia.Data.Core.IPropertyInfo Property29;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_106()
        {
            if (Property29 != null)
                return Property29;
            // Exposes AvailableModels on a PurposePickerItem as ObservableCollection<ModelEntry>,
            // a type from the Garneno.Llm.ModelCatalog namespace.
            Property29 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "AvailableModels",
                target => (((global::Garneno.App.ViewModels.PurposePickerItem)(target)).AvailableModels),
                null
                , typeof(System.Collections.ObjectModel.ObservableCollection<global::Garneno.Llm.ModelCatalog.ModelEntry>));
            return Property29;
        }
        static Avalonia.Data.Core.IPropertyInfo Property30;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_107()
        {
            if (Property30 != null)
                return Property30;
            // Read-write string for SelectedModelId on a PurposePickerItem; the setter writes to
            // the item, not to the window view model.
            Property30 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "SelectedModelId",
                target => (((global::Garneno.App.ViewModels.PurposePickerItem)(target)).SelectedModelId),
                (target, value) => ((global::Garneno.App.ViewModels.PurposePickerItem)(target)).SelectedModelId = (string)(value)
                , typeof(string));
            return Property30;
        }
        static Avalonia.Data.Core.IPropertyInfo Property31;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_108()
        {
            if (Property31 != null)
                return Property31;
            // EffortChoices on PurposePickerItem. A second EffortChoices descriptor, Property46,
            // targets SettingsWindowViewModel instead; both record IReadOnlyList<string>, but
            // neither accepts the other's target type.
            Property31 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "EffortChoices",
                target => (((global::Garneno.App.ViewModels.PurposePickerItem)(target)).EffortChoices),
                null
                , typeof(System.Collections.Generic.IReadOnlyList<string>));
            return Property31;
        }
        static Avalonia.Data.Core.IPropertyInfo Property32;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_109()
        {
            if (Property32 != null)
                return Property32;
            // Read-write string for SelectedEffort on PurposePickerItem.
            Property32 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "SelectedEffort",
                target => (((global::Garneno.App.ViewModels.PurposePickerItem)(target)).SelectedEffort),
                (target, value) => ((global::Garneno.App.ViewModels.PurposePickerItem)(target)).SelectedEffort = (string)(value)
                , typeof(string));
            return Property32;
        }
        static Avalonia.Data.Core.IPropertyInfo Property33;
        /// <summary>
        /// Forwarding helper returning ResetPurposePickersToDefaultsCommand from the window view
        /// model, not from a picker item.
        /// </summary>
        static object PropertyFactory33(object a) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)a).ResetPurposePickersToDefaultsCommand;
        public static Avalonia.Data.Core.IPropertyInfo SetterCommandEventPropertyInfo_110()
        {
            if (Property33 != null)
                return Property33;
            // Read-only descriptor whose declared type is the synchronous IRelayCommand.
            Property33 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "ResetPurposePickersToDefaultsCommand",
                target => PropertyFactory33(target)
                , null
                , typeof(CommunityToolkit.Mvvm.Input.IRelayCommand)
                );
            return Property33;
        }
        static Avalonia.Data.Core.IPropertyInfo Property34;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_111()
        {
            if (Property34 != null)
                return Property34;
            // Exposes FallbackChains as ObservableCollection<FallbackChainRow>; the next two
            // descriptors read members of that row type.
            Property34 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "FallbackChains",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).FallbackChains),
                null
                , typeof(System.Collections.ObjectModel.ObservableCollection<global::Garneno.App.ViewModels.FallbackChainRow>));
            return Property34;
        }
        static Avalonia.Data.Core.IPropertyInfo Property35;
        /// <summary>
        /// Forwarding helper that casts to FallbackChainRow and returns its Label.
        /// </summary>
        static object PropertyFactory35(object a) => ((global::Garneno.App.ViewModels.FallbackChainRow)a).Label;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_112()
        {
            if (Property35 != null)
                return Property35;
            // Unlike the PurposePickerItem Label, this Label has a setter, so the same property
            // name is writable on FallbackChainRow but not on the picker item.
            Property35 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "Label",
                target => PropertyFactory35(target)
                , (target, value) => ((global::Garneno.App.ViewModels.FallbackChainRow)(target)).Label = (string)(value)
                , typeof(string));
            return Property35;
        }
        static Avalonia.Data.Core.IPropertyInfo Property36;
        /// <summary>
        /// Forwarding helper for ChainDisplay on FallbackChainRow.
        /// </summary>
        static object PropertyFactory36(object a) => ((global::Garneno.App.ViewModels.FallbackChainRow)a).ChainDisplay;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_113()
        {
            if (Property36 != null)
                return Property36;
            // Read-write string descriptor for ChainDisplay; its setter casts with (string),
            // accepting null.
            Property36 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "ChainDisplay",
                target => PropertyFactory36(target)
                , (target, value) => ((global::Garneno.App.ViewModels.FallbackChainRow)(target)).ChainDisplay = (string)(value)
                , typeof(string));
            return Property36;
        }
        static Avalonia.Data.Core.IPropertyInfo Property37;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_114()
        {
            if (Property37 != null)
                return Property37;
            // Read-write bool for LogTypeDetectionDedupeEnabled on SettingsWindowViewModel.
            Property37 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "LogTypeDetectionDedupeEnabled",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).LogTypeDetectionDedupeEnabled),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).LogTypeDetectionDedupeEnabled = (bool)(value)
                , typeof(bool));
            return Property37;
        }
        static Avalonia.Data.Core.IPropertyInfo Property38;
        /// <summary>
        /// Forwarding helper returning ClearDetectionCacheCommand boxed as object.
        /// </summary>
        static object PropertyFactory38(object a) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)a).ClearDetectionCacheCommand;
        public static Avalonia.Data.Core.IPropertyInfo SetterCommandEventPropertyInfo_115()
        {
            if (Property38 != null)
                return Property38;
            // Records the non-generic IAsyncRelayCommand type, with no setter.
            Property38 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "ClearDetectionCacheCommand",
                target => PropertyFactory38(target)
                , null
                , typeof(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)
                );
            return Property38;
        }
        static Avalonia.Data.Core.IPropertyInfo Property39;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_116()
        {
            if (Property39 != null)
                return Property39;
            // Read-write string for DetectionCacheStatus.
            Property39 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "DetectionCacheStatus",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).DetectionCacheStatus),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).DetectionCacheStatus = (string)(value)
                , typeof(string));
            return Property39;
        }
        static Avalonia.Data.Core.IPropertyInfo Property40;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_117()
        {
            if (Property40 != null)
                return Property40;
            // Read-only string for CurrentKnobScopeLabel.
            Property40 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "CurrentKnobScopeLabel",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).CurrentKnobScopeLabel),
                null
                , typeof(string));
            return Property40;
        }
        static Avalonia.Data.Core.IPropertyInfo Property41;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_118()
        {
            if (Property41 != null)
                return Property41;
            // Read-write bool for SamplingKnobsEnabled; unboxing rules match the other bool
            // setters.
            Property41 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "SamplingKnobsEnabled",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).SamplingKnobsEnabled),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).SamplingKnobsEnabled = (bool)(value)
                , typeof(bool));
            return Property41;
        }
        static Avalonia.Data.Core.IPropertyInfo Property42;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_119()
        {
            if (Property42 != null)
                return Property42;
            // Read-write string for SamplingKnobsHint.
            Property42 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "SamplingKnobsHint",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).SamplingKnobsHint),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).SamplingKnobsHint = (string)(value)
                , typeof(string));
            return Property42;
        }
        static Avalonia.Data.Core.IPropertyInfo Property43;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_120()
        {
            if (Property43 != null)
                return Property43;
            // Declared type is decimal?. The setter's (decimal?) cast stores null when given null
            // instead of throwing, and turns a boxed 0.7m into a decimal? holding 0.7. A boxed
            // double such as 0.7 does not unbox to decimal? and throws InvalidCastException.
            Property43 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "CurrentTemperature",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).CurrentTemperature),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).CurrentTemperature = (global::System.Nullable<decimal>)(value)
                , typeof(global::System.Nullable<decimal>));
            return Property43;
        }
        static Avalonia.Data.Core.IPropertyInfo Property44;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_121()
        {
            if (Property44 != null)
                return Property44;
            // Nullable decimal descriptor for CurrentTopP, with the same null-tolerant unboxing as
            // CurrentTemperature.
            Property44 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "CurrentTopP",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).CurrentTopP),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).CurrentTopP = (global::System.Nullable<decimal>)(value)
                , typeof(global::System.Nullable<decimal>));
            return Property44;
        }
        static Avalonia.Data.Core.IPropertyInfo Property45;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_122()
        {
            if (Property45 != null)
                return Property45;
            // Nullable decimal descriptor for CurrentTopK, again accepting null but only boxed
            // decimal values.
            Property45 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "CurrentTopK",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).CurrentTopK),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).CurrentTopK = (global::System.Nullable<decimal>)(value)
                , typeof(global::System.Nullable<decimal>));
            return Property45;
        }
        static Avalonia.Data.Core.IPropertyInfo Property46;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_123()
        {
            if (Property46 != null)
                return Property46;
            // EffortChoices on SettingsWindowViewModel, read-only; the name matches Property31,
            // but the cast type here is the window view model.
            Property46 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "EffortChoices",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).EffortChoices),
                null
                , typeof(System.Collections.Generic.IReadOnlyList<string>));
            return Property46;
        }
        static Avalonia.Data.Core.IPropertyInfo Property47;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_124()
        {
            if (Property47 != null)
                return Property47;
            // Read-write string for CurrentThinkingEffort.
            Property47 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "CurrentThinkingEffort",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).CurrentThinkingEffort),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).CurrentThinkingEffort = (string)(value)
                , typeof(string));
            return Property47;
        }
        static Avalonia.Data.Core.IPropertyInfo Property48;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_125()
        {
            if (Property48 != null)
                return Property48;
            // Read-write bool for ExtendedThinkingEnabled.
            Property48 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "ExtendedThinkingEnabled",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).ExtendedThinkingEnabled),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).ExtendedThinkingEnabled = (bool)(value)
                , typeof(bool));
            return Property48;
        }
        static Avalonia.Data.Core.IPropertyInfo Property49;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_126()
        {
            if (Property49 != null)
                return Property49;
            // Declared type is int. The setter's (int) unboxing needs exactly a boxed int: a boxed
            // long such as 4096L or a boxed decimal throws InvalidCastException, and null throws
            // NullReferenceException.
            Property49 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "MaxOutputTokens",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).MaxOutputTokens),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).MaxOutputTokens = (int)(value)
                , typeof(int));
            return Property49;
        }
        static Avalonia.Data.Core.IPropertyInfo Property50;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_127()
        {
            if (Property50 != null)
                return Property50;
            // Read-write bool for ChatWebSearchEnabled.
            Property50 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "ChatWebSearchEnabled",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).ChatWebSearchEnabled),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).ChatWebSearchEnabled = (bool)(value)
                , typeof(bool));
            return Property50;
        }
        static Avalonia.Data.Core.IPropertyInfo Property51;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_128()
        {
            if (Property51 != null)
                return Property51;
            // Read-write int for ChatMaxWebSearches, with the same strict unboxing as
            // MaxOutputTokens.
            Property51 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "ChatMaxWebSearches",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).ChatMaxWebSearches),
                (target, value) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).ChatMaxWebSearches = (int)(value)
                , typeof(int));
            return Property51;
        }
        static Avalonia.Data.Core.IPropertyInfo Property52;
        public static Avalonia.Data.Core.IPropertyInfo SetterPropertyInfo_129()
        {
            if (Property52 != null)
                return Property52;
            // Exposes CustomHeaders as ObservableCollection<CustomHeaderRow>; the next three
            // descriptors target that row type.
            Property52 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "CustomHeaders",
                target => (((global::Garneno.App.ViewModels.SettingsWindowViewModel)(target)).CustomHeaders),
                null
                , typeof(System.Collections.ObjectModel.ObservableCollection<global::Garneno.App.ViewModels.CustomHeaderRow>));
            return Property52;
        }
        static Avalonia.Data.Core.IPropertyInfo Property53;
        /// <summary>
        /// Forwarding helper casting to CustomHeaderRow and returning its Name.
        /// </summary>
        static object PropertyFactory53(object a) => ((global::Garneno.App.ViewModels.CustomHeaderRow)a).Name;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_130()
        {
            if (Property53 != null)
                return Property53;
            // Read-write string descriptor for Name on a CustomHeaderRow.
            Property53 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "Name",
                target => PropertyFactory53(target)
                , (target, value) => ((global::Garneno.App.ViewModels.CustomHeaderRow)(target)).Name = (string)(value)
                , typeof(string));
            return Property53;
        }
        static Avalonia.Data.Core.IPropertyInfo Property54;
        /// <summary>
        /// Forwarding helper for Value on CustomHeaderRow.
        /// </summary>
        static object PropertyFactory54(object a) => ((global::Garneno.App.ViewModels.CustomHeaderRow)a).Value;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_131()
        {
            if (Property54 != null)
                return Property54;
            // Read-write string descriptor for Value on a CustomHeaderRow, with a null-accepting
            // setter.
            Property54 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "Value",
                target => PropertyFactory54(target)
                , (target, value) => ((global::Garneno.App.ViewModels.CustomHeaderRow)(target)).Value = (string)(value)
                , typeof(string));
            return Property54;
        }
        static Avalonia.Data.Core.IPropertyInfo Property55;
        public static Avalonia.Data.Core.IPropertyInfo SetterGetterPropertyInfo_132()
        {
            if (Property55 != null)
                return Property55;
            // Read-write bool for IsSensitive on CustomHeaderRow; null or non-bool values make the
            // setter throw.
            Property55 = new global::Avalonia.Data.Core.ClrPropertyInfo(
                "IsSensitive",
                target => (((global::Garneno.App.ViewModels.CustomHeaderRow)(target)).IsSensitive),
                (target, value) => ((global::Garneno.App.ViewModels.CustomHeaderRow)(target)).IsSensitive = (bool)(value)
                , typeof(bool));
            return Property55;
        }
        static Avalonia.Data.Core.IPropertyInfo Property56;
        /// <summary>
        /// Casts its argument to SettingsWindowViewModel and returns RemoveCustomHeaderCommand as
        /// object. Like the other PropertyFactory helpers, it keeps no state of its own.
        /// </summary>
        static object PropertyFactory56(object a) => ((global::Garneno.App.ViewModels.SettingsWindowViewModel)a).RemoveCustomHeaderCommand;
    }
}
