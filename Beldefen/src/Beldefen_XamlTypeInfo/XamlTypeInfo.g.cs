#pragma warning disable CS0105 // Suppress error for potentially redundant using statement
using Microsoft.UI.Xaml.Data;

namespace  Beldefen.Beldefen_XamlTypeInfo
{
    using global::System;
    using global::System.CodeDom.Compiler;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;

    using global::Microsoft.UI.Xaml.Markup;
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Media;
    
    
    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
    [DebuggerNonUserCode]
    internal class XamlTypeInfoProvider
    {    
        string[] _typeNameTable = null;
        Type[] _typeTable = null;    
        Dictionary<string, IXamlType> _xamlTypeCacheByName = new Dictionary<string, IXamlType>();    
        Dictionary<Type, IXamlType> _xamlTypeCacheByType = new Dictionary<Type, IXamlType>();
        Dictionary<string, IXamlMember> _xamlMembers = new Dictionary<string, IXamlMember>();
        List<IXamlMetadataProvider> _otherProviders = null;
    
        public IXamlType GetXamlTypeByType(Type type)
        {
            IXamlType xamlType;
            
            lock(_xamlTypeCacheByType)
            {            
                if (_xamlTypeCacheByType.TryGetValue(type, out xamlType))
                {
                    return xamlType;
                }
            
                int typeIndex = LookupTypeIndexByType(type);
            
                if(typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
            
                // If we can't find it, check ambient providers
                // * in the cases where there is a partial type miss the the current XTIP, call into the ambients as well and update our cache
                // * this is to improve perf of those 'update-aware' types that don't exist in our data, but the ambient providers don't
                //   need to be checked every time (this also avoids a bunch of types resolving to the data template extension)
                
                XamlUserType xUT = xamlType as XamlUserType;
                if (xamlType == null || (xUT != null && (xUT.IsReturnTypeStub && !xUT.IsLocalType)))
                {
                    IXamlType otherXamlType = CheckOtherMetadataProvidersForType(type);
                    if (otherXamlType != null)
                    {
                        if(otherXamlType.IsConstructible || xamlType == null)
                        {
                            xamlType = otherXamlType;
                        }
                    }
                }
            
                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }            
            }
    
            return xamlType;
        }
    
        public IXamlType GetXamlTypeByName(string typeName)
        {
            if (String.IsNullOrEmpty(typeName))
            {
                return null;
            }
            
            IXamlType xamlType;
    
            lock (_xamlTypeCacheByType)
            {            
                if (_xamlTypeCacheByName.TryGetValue(typeName, out xamlType))
                {
                    return xamlType;
                }
                
                int typeIndex = LookupTypeIndexByName(typeName);
                
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                
                // If we can't find it, check ambient provider
                // * in the cases where there is a partial type miss the the current XTIP, call into the ambients as well and update our cache
                // * this is to improve perf of those 'update-aware' types that don't exist in our data, but the ambient providers don't
                //   need to be checked every time (this also avoids a bunch of types resolving to the data template extension)
                
                XamlUserType xUT = xamlType as XamlUserType;
                if (xamlType == null || (xUT != null && (xUT.IsReturnTypeStub && !xUT.IsLocalType)))
                {
                    IXamlType otherXamlType = CheckOtherMetadataProvidersForName(typeName); 
                    if (otherXamlType != null)
                    {
                        if(otherXamlType.IsConstructible || xamlType == null)
                        {
                            xamlType = otherXamlType;
                        }
                    }
                }
    
                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }            
            }
    
            return xamlType;
        }
    
        public IXamlMember GetMemberByLongName(string longMemberName)
        {
            if (String.IsNullOrEmpty(longMemberName))
            {
                return null;
            }
    
            IXamlMember xamlMember;
    
            lock(_xamlMembers)
            {            
                if (_xamlMembers.TryGetValue(longMemberName, out xamlMember))
                {
                    return xamlMember;
                }
                
                xamlMember = CreateXamlMember(longMemberName);
                
                if (xamlMember != null)
                {
                    _xamlMembers.Add(longMemberName, xamlMember);
                }
            }
    
            return xamlMember;
        }
    
        void InitTypeTables()
        {
            _typeNameTable = new string[42];
            _typeNameTable[0] = "Microsoft.UI.Xaml.Controls.XamlControlsResources";
            _typeNameTable[1] = "Microsoft.UI.Xaml.ResourceDictionary";
            _typeNameTable[2] = "Object";
            _typeNameTable[3] = "Boolean";
            _typeNameTable[4] = "Microsoft.UI.Xaml.Controls.InfoBar";
            _typeNameTable[5] = "Microsoft.UI.Xaml.Controls.Control";
            _typeNameTable[6] = "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase";
            _typeNameTable[7] = "Microsoft.UI.Xaml.Controls.InfoBarSeverity";
            _typeNameTable[8] = "System.Enum";
            _typeNameTable[9] = "System.ValueType";
            _typeNameTable[10] = "System.Windows.Input.ICommand";
            _typeNameTable[11] = "Microsoft.UI.Xaml.Style";
            _typeNameTable[12] = "Microsoft.UI.Xaml.DataTemplate";
            _typeNameTable[13] = "Microsoft.UI.Xaml.Controls.IconSource";
            _typeNameTable[14] = "String";
            _typeNameTable[15] = "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings";
            _typeNameTable[16] = "Microsoft.UI.Xaml.DependencyObject";
            _typeNameTable[17] = "Beldefen.DocumentView";
            _typeNameTable[18] = "Microsoft.UI.Xaml.Controls.UserControl";
            _typeNameTable[19] = "System.Func`1<System.IntPtr>";
            _typeNameTable[20] = "System.MulticastDelegate";
            _typeNameTable[21] = "System.Delegate";
            _typeNameTable[22] = "System.Func`3<Byte[], String, String>";
            _typeNameTable[23] = "Microsoft.UI.Xaml.Controls.TreeView";
            _typeNameTable[24] = "Microsoft.UI.Xaml.Controls.TreeViewSelectionMode";
            _typeNameTable[25] = "Microsoft.UI.Xaml.Controls.StyleSelector";
            _typeNameTable[26] = "Microsoft.UI.Xaml.Media.Animation.TransitionCollection";
            _typeNameTable[27] = "Microsoft.UI.Xaml.Controls.DataTemplateSelector";
            _typeNameTable[28] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>";
            _typeNameTable[29] = "Microsoft.UI.Xaml.Controls.TreeViewNode";
            _typeNameTable[30] = "Int32";
            _typeNameTable[31] = "System.Collections.Generic.IList`1<Object>";
            _typeNameTable[32] = "Microsoft.UI.Xaml.Controls.ProgressRing";
            _typeNameTable[33] = "Double";
            _typeNameTable[34] = "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings";
            _typeNameTable[35] = "Microsoft.UI.Xaml.Controls.TreeViewItem";
            _typeNameTable[36] = "Microsoft.UI.Xaml.Controls.ListViewItem";
            _typeNameTable[37] = "Microsoft.UI.Xaml.Controls.ContentControl";
            _typeNameTable[38] = "Microsoft.UI.Xaml.Media.Brush";
            _typeNameTable[39] = "Microsoft.UI.Xaml.Controls.TreeViewItemTemplateSettings";
            _typeNameTable[40] = "Beldefen.LibraryWindow";
            _typeNameTable[41] = "Microsoft.UI.Xaml.Window";

            _typeTable = new Type[42];
            _typeTable[0] = typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources);
            _typeTable[1] = typeof(global::Microsoft.UI.Xaml.ResourceDictionary);
            _typeTable[2] = typeof(object);
            _typeTable[3] = typeof(bool);
            _typeTable[4] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBar);
            _typeTable[5] = typeof(global::Microsoft.UI.Xaml.Controls.Control);
            _typeTable[6] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase);
            _typeTable[7] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity);
            _typeTable[8] = typeof(global::System.Enum);
            _typeTable[9] = typeof(global::System.ValueType);
            _typeTable[10] = typeof(global::System.Windows.Input.ICommand);
            _typeTable[11] = typeof(global::Microsoft.UI.Xaml.Style);
            _typeTable[12] = typeof(global::Microsoft.UI.Xaml.DataTemplate);
            _typeTable[13] = typeof(global::Microsoft.UI.Xaml.Controls.IconSource);
            _typeTable[14] = typeof(string);
            _typeTable[15] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings);
            _typeTable[16] = typeof(global::Microsoft.UI.Xaml.DependencyObject);
            _typeTable[17] = typeof(global::Beldefen.DocumentView);
            _typeTable[18] = typeof(global::Microsoft.UI.Xaml.Controls.UserControl);
            _typeTable[19] = typeof(global::System.Func<nint>);
            _typeTable[20] = typeof(global::System.MulticastDelegate);
            _typeTable[21] = typeof(global::System.Delegate);
            _typeTable[22] = typeof(global::System.Func<Byte[], String, String>);
            _typeTable[23] = typeof(global::Microsoft.UI.Xaml.Controls.TreeView);
            _typeTable[24] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewSelectionMode);
            _typeTable[25] = typeof(global::Microsoft.UI.Xaml.Controls.StyleSelector);
            _typeTable[26] = typeof(global::Microsoft.UI.Xaml.Media.Animation.TransitionCollection);
            _typeTable[27] = typeof(global::Microsoft.UI.Xaml.Controls.DataTemplateSelector);
            _typeTable[28] = typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>);
            _typeTable[29] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode);
            _typeTable[30] = typeof(int);
            _typeTable[31] = typeof(global::System.Collections.Generic.IList<object>);
            _typeTable[32] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing);
            _typeTable[33] = typeof(double);
            _typeTable[34] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings);
            _typeTable[35] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewItem);
            _typeTable[36] = typeof(global::Microsoft.UI.Xaml.Controls.ListViewItem);
            _typeTable[37] = typeof(global::Microsoft.UI.Xaml.Controls.ContentControl);
            _typeTable[38] = typeof(global::Microsoft.UI.Xaml.Media.Brush);
            _typeTable[39] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewItemTemplateSettings);
            _typeTable[40] = typeof(global::Beldefen.LibraryWindow);
            _typeTable[41] = typeof(global::Microsoft.UI.Xaml.Window);        
        }
    
        int LookupTypeIndexByName(string typeName)
        {
            if (_typeNameTable == null)
            {                
                InitTypeTables();
            }
    
            for(int i=0; i<_typeNameTable.Length; i++)
            {
                if(0 == string.CompareOrdinal(_typeNameTable[i], typeName))
                {
                    return i;
                }
            }
            return -1;
        }
    
        int LookupTypeIndexByType(Type type)
        {
            if (_typeTable == null)
            {                
                InitTypeTables();
            }
    
            for(int i=0; i<_typeTable.Length; i++)
            {
                if(type == _typeTable[i])
                {
                    return i;
                }
            }
            return -1;
        }
    
        object Activate_0_XamlControlsResources() { return new global::Microsoft.UI.Xaml.Controls.XamlControlsResources(); }
        object Activate_4_InfoBar() { return new global::Microsoft.UI.Xaml.Controls.InfoBar(); }
        object Activate_15_InfoBarTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings(); }
        object Activate_17_DocumentView() { return new global::Beldefen.DocumentView(); }
        object Activate_23_TreeView() { return new global::Microsoft.UI.Xaml.Controls.TreeView(); }
        object Activate_29_TreeViewNode() { return new global::Microsoft.UI.Xaml.Controls.TreeViewNode(); }
        object Activate_32_ProgressRing() { return new global::Microsoft.UI.Xaml.Controls.ProgressRing(); }
        object Activate_35_TreeViewItem() { return new global::Microsoft.UI.Xaml.Controls.TreeViewItem(); }
        object Activate_39_TreeViewItemTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.TreeViewItemTemplateSettings(); }
        object Activate_40_LibraryWindow() { return new global::Beldefen.LibraryWindow(); }
    
        // Static Activator/Initializer methods for specific XML NameSpace Types
        void StaticInitializer_0_XamlControlsResources()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources).TypeHandle);
        }        
        void StaticInitializer_4_InfoBar()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBar).TypeHandle);
        }        
        void StaticInitializer_7_InfoBarSeverity()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity).TypeHandle);
        }        
        void StaticInitializer_8_Enum()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Enum).TypeHandle);
        }        
        void StaticInitializer_9_ValueType()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.ValueType).TypeHandle);
        }        
        void StaticInitializer_10_ICommand()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Windows.Input.ICommand).TypeHandle);
        }        
        void StaticInitializer_15_InfoBarTemplateSettings()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings).TypeHandle);
        }        
        void StaticInitializer_17_DocumentView()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Beldefen.DocumentView).TypeHandle);
        }        
        void StaticInitializer_19_Func()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Func<nint>).TypeHandle);
        }        
        void StaticInitializer_20_MulticastDelegate()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.MulticastDelegate).TypeHandle);
        }        
        void StaticInitializer_21_Delegate()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Delegate).TypeHandle);
        }        
        void StaticInitializer_22_Func()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Func<Byte[], String, String>).TypeHandle);
        }        
        void StaticInitializer_23_TreeView()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeView).TypeHandle);
        }        
        void StaticInitializer_24_TreeViewSelectionMode()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewSelectionMode).TypeHandle);
        }        
        void StaticInitializer_28_IList()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>).TypeHandle);
        }        
        void StaticInitializer_29_TreeViewNode()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode).TypeHandle);
        }        
        void StaticInitializer_31_IList()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<object>).TypeHandle);
        }        
        void StaticInitializer_32_ProgressRing()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing).TypeHandle);
        }        
        void StaticInitializer_34_ProgressRingTemplateSettings()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings).TypeHandle);
        }        
        void StaticInitializer_35_TreeViewItem()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewItem).TypeHandle);
        }        
        void StaticInitializer_39_TreeViewItemTemplateSettings()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewItemTemplateSettings).TypeHandle);
        }        
        void StaticInitializer_40_LibraryWindow()        
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Beldefen.LibraryWindow).TypeHandle);
        }
        void MapAdd_0_XamlControlsResources(object instance, object key, object item)
        {
            global::System.Collections.Generic.IDictionary<object, object> that = (global::System.Collections.Generic.IDictionary<object, object>)instance;
            var tkey = (global::System.Object) key;
            var titem = (global::System.Object) item;
            that.Add(tkey, titem);
        }
        void VectorAdd_28_IList(object instance, object item)
        {
            global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Controls.TreeViewNode> that = (global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Controls.TreeViewNode>)instance;
            var titem = (global::Microsoft.UI.Xaml.Controls.TreeViewNode) item;
            that.Add(titem);
        }
        void VectorAdd_31_IList(object instance, object item)
        {
            global::System.Collections.Generic.ICollection<global::System.Object> that = (global::System.Collections.Generic.ICollection<global::System.Object>)instance;
            var titem = (global::System.Object) item;
            that.Add(titem);
        }
    
        IXamlType CreateXamlType(int typeIndex)
        {
            XamlSystemBaseType xamlType = null;
            string typeName = _typeNameTable[typeIndex];
            Type realType = _typeTable[typeIndex];
            
            switch (typeIndex)
            {
            
            case 0: // Microsoft.UI.Xaml.Controls.XamlControlsResources
                var type0_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                type0_Local.Activator = Activate_0_XamlControlsResources;
                type0_Local.StaticInitializer = StaticInitializer_0_XamlControlsResources;
                type0_Local.DictionaryAdd = MapAdd_0_XamlControlsResources;
                type0_Local.AddMemberName("UseCompactResources");
                
                xamlType = type0_Local;
                break;
                
            
            case 1: // Microsoft.UI.Xaml.ResourceDictionary
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 2: // System.Object
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 3: // System.Boolean
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 4: // Microsoft.UI.Xaml.Controls.InfoBar
                var type4_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                type4_Local.Activator = Activate_4_InfoBar;
                type4_Local.StaticInitializer = StaticInitializer_4_InfoBar;
                type4_Local.SetContentPropertyName("Microsoft.UI.Xaml.Controls.InfoBar.Content");
                type4_Local.AddMemberName("Content");
                type4_Local.AddMemberName("IsOpen");
                type4_Local.AddMemberName("IsClosable");
                type4_Local.AddMemberName("ActionButton");
                type4_Local.AddMemberName("Severity");
                type4_Local.AddMemberName("CloseButtonCommand");
                type4_Local.AddMemberName("CloseButtonCommandParameter");
                type4_Local.AddMemberName("CloseButtonStyle");
                type4_Local.AddMemberName("ContentTemplate");
                type4_Local.AddMemberName("IconSource");
                type4_Local.AddMemberName("IsIconVisible");
                type4_Local.AddMemberName("Message");
                type4_Local.AddMemberName("TemplateSettings");
                type4_Local.AddMemberName("Title");
                
                xamlType = type4_Local;
                break;
                
            
            case 5: // Microsoft.UI.Xaml.Controls.Control
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 6: // Microsoft.UI.Xaml.Controls.Primitives.ButtonBase
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 7: // Microsoft.UI.Xaml.Controls.InfoBarSeverity
                var type7_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Enum"));
                type7_Local.StaticInitializer = StaticInitializer_7_InfoBarSeverity;
                type7_Local.AddEnumValue("Informational", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational);
                type7_Local.AddEnumValue("Success", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
                type7_Local.AddEnumValue("Warning", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                type7_Local.AddEnumValue("Error", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                
                xamlType = type7_Local;
                break;
                
            
            case 8: // System.Enum
                var type8_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.ValueType"));
                type8_Local.StaticInitializer = StaticInitializer_8_Enum;
                
                xamlType = type8_Local;
                break;
                
            
            case 9: // System.ValueType
                var type9_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                type9_Local.StaticInitializer = StaticInitializer_9_ValueType;
                
                xamlType = type9_Local;
                break;
                
            
            case 10: // System.Windows.Input.ICommand
                var type10_Local	= new XamlUserType(this, typeName, realType, null);
                type10_Local.StaticInitializer = StaticInitializer_10_ICommand;
                type10_Local.SetIsReturnTypeStub();

                xamlType = type10_Local;
                break;
                
            
            case 11: // Microsoft.UI.Xaml.Style
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 12: // Microsoft.UI.Xaml.DataTemplate
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 13: // Microsoft.UI.Xaml.Controls.IconSource
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 14: // System.String
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 15: // Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings
                var type15_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                type15_Local.StaticInitializer = StaticInitializer_15_InfoBarTemplateSettings;
                type15_Local.SetIsReturnTypeStub();

                xamlType = type15_Local;
                break;
                
            
            case 16: // Microsoft.UI.Xaml.DependencyObject
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 17: // Beldefen.DocumentView
                var type17_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                type17_Local.Activator = Activate_17_DocumentView;
                type17_Local.StaticInitializer = StaticInitializer_17_DocumentView;
                type17_Local.AddMemberName("WindowHandle");
                type17_Local.AddMemberName("SaveSigned");
                type17_Local.AddMemberName("DocumentPath");
                type17_Local.AddMemberName("ShowsOpen");
                type17_Local.SetIsLocalType();
                
                xamlType = type17_Local;
                break;
                
            
            case 18: // Microsoft.UI.Xaml.Controls.UserControl
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 19: // System.Func<nint>
                var type19_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.MulticastDelegate"));
                type19_Local.StaticInitializer = StaticInitializer_19_Func;
                type19_Local.SetIsReturnTypeStub();

                xamlType = type19_Local;
                break;
                
            
            case 20: // System.MulticastDelegate
                var type20_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Delegate"));
                type20_Local.StaticInitializer = StaticInitializer_20_MulticastDelegate;
                
                xamlType = type20_Local;
                break;
                
            
            case 21: // System.Delegate
                var type21_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("Object"));
                type21_Local.StaticInitializer = StaticInitializer_21_Delegate;
                
                xamlType = type21_Local;
                break;
                
            
            case 22: // System.Func<System.Byte[],System.String,System.String>
                var type22_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.MulticastDelegate"));
                type22_Local.StaticInitializer = StaticInitializer_22_Func;
                type22_Local.SetIsReturnTypeStub();

                xamlType = type22_Local;
                break;
                
            
            case 23: // Microsoft.UI.Xaml.Controls.TreeView
                var type23_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                type23_Local.Activator = Activate_23_TreeView;
                type23_Local.StaticInitializer = StaticInitializer_23_TreeView;
                type23_Local.AddMemberName("SelectionMode");
                type23_Local.AddMemberName("CanDragItems");
                type23_Local.AddMemberName("CanReorderItems");
                type23_Local.AddMemberName("ItemTemplate");
                type23_Local.AddMemberName("ItemContainerStyle");
                type23_Local.AddMemberName("ItemContainerStyleSelector");
                type23_Local.AddMemberName("ItemContainerTransitions");
                type23_Local.AddMemberName("ItemTemplateSelector");
                type23_Local.AddMemberName("ItemsSource");
                type23_Local.AddMemberName("RootNodes");
                type23_Local.AddMemberName("SelectedItem");
                type23_Local.AddMemberName("SelectedItems");
                type23_Local.AddMemberName("SelectedNode");
                type23_Local.AddMemberName("SelectedNodes");
                
                xamlType = type23_Local;
                break;
                
            
            case 24: // Microsoft.UI.Xaml.Controls.TreeViewSelectionMode
                var type24_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("System.Enum"));
                type24_Local.StaticInitializer = StaticInitializer_24_TreeViewSelectionMode;
                type24_Local.AddEnumValue("None", global::Microsoft.UI.Xaml.Controls.TreeViewSelectionMode.None);
                type24_Local.AddEnumValue("Single", global::Microsoft.UI.Xaml.Controls.TreeViewSelectionMode.Single);
                type24_Local.AddEnumValue("Multiple", global::Microsoft.UI.Xaml.Controls.TreeViewSelectionMode.Multiple);
                
                xamlType = type24_Local;
                break;
                
            
            case 25: // Microsoft.UI.Xaml.Controls.StyleSelector
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 26: // Microsoft.UI.Xaml.Media.Animation.TransitionCollection
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 27: // Microsoft.UI.Xaml.Controls.DataTemplateSelector
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 28: // System.Collections.Generic.IList<Microsoft.UI.Xaml.Controls.TreeViewNode>
                var type28_Local	= new XamlUserType(this, typeName, realType, null);
                type28_Local.StaticInitializer = StaticInitializer_28_IList;
                type28_Local.CollectionAdd = VectorAdd_28_IList;
                type28_Local.SetIsReturnTypeStub();

                xamlType = type28_Local;
                break;
                
            
            case 29: // Microsoft.UI.Xaml.Controls.TreeViewNode
                var type29_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                type29_Local.Activator = Activate_29_TreeViewNode;
                type29_Local.StaticInitializer = StaticInitializer_29_TreeViewNode;
                type29_Local.AddMemberName("Children");
                type29_Local.AddMemberName("Content");
                type29_Local.AddMemberName("Depth");
                type29_Local.AddMemberName("HasChildren");
                type29_Local.AddMemberName("HasUnrealizedChildren");
                type29_Local.AddMemberName("IsExpanded");
                type29_Local.AddMemberName("Parent");
                type29_Local.SetIsBindable();

                xamlType = type29_Local;
                break;
                
            
            case 30: // System.Int32
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 31: // System.Collections.Generic.IList<System.Object>
                var type31_Local	= new XamlUserType(this, typeName, realType, null);
                type31_Local.StaticInitializer = StaticInitializer_31_IList;
                type31_Local.CollectionAdd = VectorAdd_31_IList;
                type31_Local.SetIsReturnTypeStub();

                xamlType = type31_Local;
                break;
                
            
            case 32: // Microsoft.UI.Xaml.Controls.ProgressRing
                var type32_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                type32_Local.Activator = Activate_32_ProgressRing;
                type32_Local.StaticInitializer = StaticInitializer_32_ProgressRing;
                type32_Local.AddMemberName("IsActive");
                type32_Local.AddMemberName("IsIndeterminate");
                type32_Local.AddMemberName("Maximum");
                type32_Local.AddMemberName("Minimum");
                type32_Local.AddMemberName("TemplateSettings");
                type32_Local.AddMemberName("Value");
                
                xamlType = type32_Local;
                break;
                
            
            case 33: // System.Double
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 34: // Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings
                var type34_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                type34_Local.StaticInitializer = StaticInitializer_34_ProgressRingTemplateSettings;
                type34_Local.SetIsReturnTypeStub();
                
                xamlType = type34_Local;
                break;
                
            
            case 35: // Microsoft.UI.Xaml.Controls.TreeViewItem
                var type35_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ListViewItem"));
                type35_Local.Activator = Activate_35_TreeViewItem;
                type35_Local.StaticInitializer = StaticInitializer_35_TreeViewItem;
                type35_Local.AddMemberName("CollapsedGlyph");
                type35_Local.AddMemberName("ExpandedGlyph");
                type35_Local.AddMemberName("GlyphBrush");
                type35_Local.AddMemberName("GlyphOpacity");
                type35_Local.AddMemberName("GlyphSize");
                type35_Local.AddMemberName("HasUnrealizedChildren");
                type35_Local.AddMemberName("IsExpanded");
                type35_Local.AddMemberName("ItemsSource");
                type35_Local.AddMemberName("TreeViewItemTemplateSettings");
                
                xamlType = type35_Local;
                break;
                
            
            case 36: // Microsoft.UI.Xaml.Controls.ListViewItem
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 37: // Microsoft.UI.Xaml.Controls.ContentControl
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 38: // Microsoft.UI.Xaml.Media.Brush
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
                
            
            case 39: // Microsoft.UI.Xaml.Controls.TreeViewItemTemplateSettings
                var type39_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                type39_Local.StaticInitializer = StaticInitializer_39_TreeViewItemTemplateSettings;
                type39_Local.SetIsReturnTypeStub();
                
                xamlType = type39_Local;
                break;
                
            
            case 40: // Beldefen.LibraryWindow
                var type40_Local	= new XamlUserType(this, typeName, realType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                type40_Local.Activator = Activate_40_LibraryWindow;
                type40_Local.StaticInitializer = StaticInitializer_40_LibraryWindow;
                type40_Local.SetIsLocalType();
                
                xamlType = type40_Local;
                break;
                
            
            case 41: // Microsoft.UI.Xaml.Window
                
                xamlType = new XamlSystemBaseType(typeName, realType);
                break;
            }            
            return xamlType;
        }
        
        private List<IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if (_otherProviders == null)
                {
                    var otherProviders = new List<IXamlMetadataProvider>();
                    IXamlMetadataProvider foundProvider;
                    
                    foundProvider = new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();
                    otherProviders.Add(foundProvider);
                    _otherProviders = otherProviders;
                }
                
                return _otherProviders;
            }
        }
        
        
        private IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            IXamlType xamlType = null;
            IXamlType partialMatchXamlType = null;
            foreach (var provider in OtherProviders)
            {
                // Once we found a matching IXamlType we will just return that,
                // unless we find one that is not constructible (has IsReturnTypeStub) in which case we will keep that in reserve
                xamlType = provider.GetXamlType(typeName);
                if (xamlType != null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    partialMatchXamlType = xamlType;
                }
            }
            return partialMatchXamlType;
        }
        
        
        private IXamlType CheckOtherMetadataProvidersForType(Type type)
        {
            IXamlType xamlType = null;
            IXamlType partialMatchXamlType = null;
            foreach (var provider in OtherProviders)
            {
                // Once we found a matching IXamlType we will just return that,
                // unless we find one that is not constructible (has IsReturnTypeStub) in which case we will keep that in reserve
                xamlType = provider.GetXamlType(type);
                if (xamlType != null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    partialMatchXamlType = xamlType;
                }
            }
            return partialMatchXamlType;
        }
        
    
        // Member Getter/Setters
        object get_0_XamlControlsResources_UseCompactResources(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources;
        }        
        void set_0_XamlControlsResources_UseCompactResources(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources = (global::System.Boolean) Value;
        }    
        object get_1_InfoBar_Content(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content;
        }        
        void set_1_InfoBar_Content(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content = (global::System.Object) Value;
        }    
        object get_2_InfoBar_IsOpen(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen;
        }        
        void set_2_InfoBar_IsOpen(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen = (global::System.Boolean) Value;
        }    
        object get_3_InfoBar_IsClosable(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable;
        }        
        void set_3_InfoBar_IsClosable(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable = (global::System.Boolean) Value;
        }    
        object get_4_InfoBar_ActionButton(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton;
        }        
        void set_4_InfoBar_ActionButton(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton = (global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase) Value;
        }    
        object get_5_InfoBar_Severity(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity;
        }        
        void set_5_InfoBar_Severity(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity = (global::Microsoft.UI.Xaml.Controls.InfoBarSeverity) Value;
        }    
        object get_6_InfoBar_CloseButtonCommand(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand;
        }        
        void set_6_InfoBar_CloseButtonCommand(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand = (global::System.Windows.Input.ICommand) Value;
        }    
        object get_7_InfoBar_CloseButtonCommandParameter(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter;
        }        
        void set_7_InfoBar_CloseButtonCommandParameter(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter = (global::System.Object) Value;
        }    
        object get_8_InfoBar_CloseButtonStyle(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle;
        }        
        void set_8_InfoBar_CloseButtonStyle(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle = (global::Microsoft.UI.Xaml.Style) Value;
        }    
        object get_9_InfoBar_ContentTemplate(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate;
        }        
        void set_9_InfoBar_ContentTemplate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate = (global::Microsoft.UI.Xaml.DataTemplate) Value;
        }    
        object get_10_InfoBar_IconSource(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource;
        }        
        void set_10_InfoBar_IconSource(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource) Value;
        }    
        object get_11_InfoBar_IsIconVisible(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible;
        }        
        void set_11_InfoBar_IsIconVisible(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible = (global::System.Boolean) Value;
        }    
        object get_12_InfoBar_Message(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message;
        }        
        void set_12_InfoBar_Message(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message = (global::System.String) Value;
        }    
        object get_13_InfoBar_TemplateSettings(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).TemplateSettings;
        }        
        object get_14_InfoBar_Title(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title;
        }        
        void set_14_InfoBar_Title(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title = (global::System.String) Value;
        }    
        object get_15_DocumentView_WindowHandle(object instance)
        {
            return ((global::Beldefen.DocumentView)instance).WindowHandle;
        }        
        void set_15_DocumentView_WindowHandle(object instance, object Value)
        {
            ((global::Beldefen.DocumentView)instance).WindowHandle = (global::System.Func<nint>) Value;
        }    
        object get_16_DocumentView_SaveSigned(object instance)
        {
            return ((global::Beldefen.DocumentView)instance).SaveSigned;
        }        
        void set_16_DocumentView_SaveSigned(object instance, object Value)
        {
            ((global::Beldefen.DocumentView)instance).SaveSigned = (global::System.Func<Byte[], String, String>) Value;
        }    
        object get_17_DocumentView_DocumentPath(object instance)
        {
            return ((global::Beldefen.DocumentView)instance).DocumentPath;
        }        
        void set_18_DocumentView_ShowsOpen(object instance, object Value)
        {
            ((global::Beldefen.DocumentView)instance).ShowsOpen = (global::System.Boolean) Value;
        }    
        object get_19_TreeView_SelectionMode(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).SelectionMode;
        }        
        void set_19_TreeView_SelectionMode(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).SelectionMode = (global::Microsoft.UI.Xaml.Controls.TreeViewSelectionMode) Value;
        }    
        object get_20_TreeView_CanDragItems(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).CanDragItems;
        }        
        void set_20_TreeView_CanDragItems(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).CanDragItems = (global::System.Boolean) Value;
        }    
        object get_21_TreeView_CanReorderItems(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).CanReorderItems;
        }        
        void set_21_TreeView_CanReorderItems(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).CanReorderItems = (global::System.Boolean) Value;
        }    
        object get_22_TreeView_ItemTemplate(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).ItemTemplate;
        }        
        void set_22_TreeView_ItemTemplate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).ItemTemplate = (global::Microsoft.UI.Xaml.DataTemplate) Value;
        }    
        object get_23_TreeView_ItemContainerStyle(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).ItemContainerStyle;
        }        
        void set_23_TreeView_ItemContainerStyle(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).ItemContainerStyle = (global::Microsoft.UI.Xaml.Style) Value;
        }    
        object get_24_TreeView_ItemContainerStyleSelector(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).ItemContainerStyleSelector;
        }        
        void set_24_TreeView_ItemContainerStyleSelector(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).ItemContainerStyleSelector = (global::Microsoft.UI.Xaml.Controls.StyleSelector) Value;
        }    
        object get_25_TreeView_ItemContainerTransitions(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).ItemContainerTransitions;
        }        
        void set_25_TreeView_ItemContainerTransitions(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).ItemContainerTransitions = (global::Microsoft.UI.Xaml.Media.Animation.TransitionCollection) Value;
        }    
        object get_26_TreeView_ItemTemplateSelector(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).ItemTemplateSelector;
        }        
        void set_26_TreeView_ItemTemplateSelector(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).ItemTemplateSelector = (global::Microsoft.UI.Xaml.Controls.DataTemplateSelector) Value;
        }    
        object get_27_TreeView_ItemsSource(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).ItemsSource;
        }        
        void set_27_TreeView_ItemsSource(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).ItemsSource = (global::System.Object) Value;
        }    
        object get_28_TreeView_RootNodes(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).RootNodes;
        }        
        object get_29_TreeViewNode_Children(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Children;
        }        
        object get_30_TreeViewNode_Content(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Content;
        }        
        void set_30_TreeViewNode_Content(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Content = (global::System.Object) Value;
        }    
        object get_31_TreeViewNode_Depth(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Depth;
        }        
        object get_32_TreeViewNode_HasChildren(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).HasChildren;
        }        
        object get_33_TreeViewNode_HasUnrealizedChildren(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).HasUnrealizedChildren;
        }        
        void set_33_TreeViewNode_HasUnrealizedChildren(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).HasUnrealizedChildren = (global::System.Boolean) Value;
        }    
        object get_34_TreeViewNode_IsExpanded(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).IsExpanded;
        }        
        void set_34_TreeViewNode_IsExpanded(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).IsExpanded = (global::System.Boolean) Value;
        }    
        object get_35_TreeViewNode_Parent(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance).Parent;
        }        
        object get_36_TreeView_SelectedItem(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).SelectedItem;
        }        
        void set_36_TreeView_SelectedItem(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).SelectedItem = (global::System.Object) Value;
        }    
        object get_37_TreeView_SelectedItems(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).SelectedItems;
        }        
        object get_38_TreeView_SelectedNode(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).SelectedNode;
        }        
        void set_38_TreeView_SelectedNode(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).SelectedNode = (global::Microsoft.UI.Xaml.Controls.TreeViewNode) Value;
        }    
        object get_39_TreeView_SelectedNodes(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeView)instance).SelectedNodes;
        }        
        object get_40_ProgressRing_IsActive(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive;
        }        
        void set_40_ProgressRing_IsActive(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive = (global::System.Boolean) Value;
        }    
        object get_41_ProgressRing_IsIndeterminate(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate;
        }        
        void set_41_ProgressRing_IsIndeterminate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate = (global::System.Boolean) Value;
        }    
        object get_42_ProgressRing_Maximum(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum;
        }        
        void set_42_ProgressRing_Maximum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum = (global::System.Double) Value;
        }    
        object get_43_ProgressRing_Minimum(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum;
        }        
        void set_43_ProgressRing_Minimum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum = (global::System.Double) Value;
        }    
        object get_44_ProgressRing_TemplateSettings(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).TemplateSettings;
        }        
        object get_45_ProgressRing_Value(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value;
        }        
        void set_45_ProgressRing_Value(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value = (global::System.Double) Value;
        }    
        object get_46_TreeViewItem_CollapsedGlyph(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).CollapsedGlyph;
        }        
        void set_46_TreeViewItem_CollapsedGlyph(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).CollapsedGlyph = (global::System.String) Value;
        }    
        object get_47_TreeViewItem_ExpandedGlyph(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).ExpandedGlyph;
        }        
        void set_47_TreeViewItem_ExpandedGlyph(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).ExpandedGlyph = (global::System.String) Value;
        }    
        object get_48_TreeViewItem_GlyphBrush(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).GlyphBrush;
        }        
        void set_48_TreeViewItem_GlyphBrush(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).GlyphBrush = (global::Microsoft.UI.Xaml.Media.Brush) Value;
        }    
        object get_49_TreeViewItem_GlyphOpacity(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).GlyphOpacity;
        }        
        void set_49_TreeViewItem_GlyphOpacity(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).GlyphOpacity = (global::System.Double) Value;
        }    
        object get_50_TreeViewItem_GlyphSize(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).GlyphSize;
        }        
        void set_50_TreeViewItem_GlyphSize(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).GlyphSize = (global::System.Double) Value;
        }    
        object get_51_TreeViewItem_HasUnrealizedChildren(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).HasUnrealizedChildren;
        }        
        void set_51_TreeViewItem_HasUnrealizedChildren(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).HasUnrealizedChildren = (global::System.Boolean) Value;
        }    
        object get_52_TreeViewItem_IsExpanded(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).IsExpanded;
        }        
        void set_52_TreeViewItem_IsExpanded(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).IsExpanded = (global::System.Boolean) Value;
        }    
        object get_53_TreeViewItem_ItemsSource(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).ItemsSource;
        }        
        void set_53_TreeViewItem_ItemsSource(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).ItemsSource = (global::System.Object) Value;
        }    
        object get_54_TreeViewItem_TreeViewItemTemplateSettings(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.TreeViewItem)instance).TreeViewItemTemplateSettings;
        }        
    
        IXamlMember CreateXamlMember(string longMemberName)
        {
            XamlMember xamlMember = null;        
            
            switch (longMemberName)
            {
            
            case "Microsoft.UI.Xaml.Controls.XamlControlsResources.UseCompactResources":
                XamlUserType type0_Get = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.XamlControlsResources");
                xamlMember = new XamlMember(this, "UseCompactResources", "Boolean");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_0_XamlControlsResources_UseCompactResources;
                xamlMember.Setter = set_0_XamlControlsResources_UseCompactResources;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.InfoBar.Content":
                XamlUserType type4_Get = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                xamlMember = new XamlMember(this, "Content", "Object");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_1_InfoBar_Content;
                xamlMember.Setter = set_1_InfoBar_Content;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.InfoBar.IsOpen":
                XamlUserType type4_Get1 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                xamlMember = new XamlMember(this, "IsOpen", "Boolean");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_2_InfoBar_IsOpen;
                xamlMember.Setter = set_2_InfoBar_IsOpen;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.InfoBar.IsClosable":
                XamlUserType type4_Get2 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                xamlMember = new XamlMember(this, "IsClosable", "Boolean");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_3_InfoBar_IsClosable;
                xamlMember.Setter = set_3_InfoBar_IsClosable;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.InfoBar.ActionButton":
                XamlUserType type4_Get3 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                xamlMember = new XamlMember(this, "ActionButton", "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_4_InfoBar_ActionButton;
                xamlMember.Setter = set_4_InfoBar_ActionButton;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.InfoBar.Severity":
                XamlUserType type4_Get4 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                xamlMember = new XamlMember(this, "Severity", "Microsoft.UI.Xaml.Controls.InfoBarSeverity");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_5_InfoBar_Severity;
                xamlMember.Setter = set_5_InfoBar_Severity;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommand":
                XamlUserType type4_Get5 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                xamlMember = new XamlMember(this, "CloseButtonCommand", "System.Windows.Input.ICommand");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_6_InfoBar_CloseButtonCommand;
                xamlMember.Setter = set_6_InfoBar_CloseButtonCommand;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommandParameter":
                XamlUserType type4_Get6 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                xamlMember = new XamlMember(this, "CloseButtonCommandParameter", "Object");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_7_InfoBar_CloseButtonCommandParameter;
                xamlMember.Setter = set_7_InfoBar_CloseButtonCommandParameter;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonStyle":
                XamlUserType type4_Get7 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                xamlMember = new XamlMember(this, "CloseButtonStyle", "Microsoft.UI.Xaml.Style");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_8_InfoBar_CloseButtonStyle;
                xamlMember.Setter = set_8_InfoBar_CloseButtonStyle;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.InfoBar.ContentTemplate":
                XamlUserType type4_Get8 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                xamlMember = new XamlMember(this, "ContentTemplate", "Microsoft.UI.Xaml.DataTemplate");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_9_InfoBar_ContentTemplate;
                xamlMember.Setter = set_9_InfoBar_ContentTemplate;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.InfoBar.IconSource":
                XamlUserType type4_Get9 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                xamlMember = new XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_10_InfoBar_IconSource;
                xamlMember.Setter = set_10_InfoBar_IconSource;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.InfoBar.IsIconVisible":
                XamlUserType type4_Get10 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                xamlMember = new XamlMember(this, "IsIconVisible", "Boolean");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_11_InfoBar_IsIconVisible;
                xamlMember.Setter = set_11_InfoBar_IsIconVisible;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.InfoBar.Message":
                XamlUserType type4_Get11 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                xamlMember = new XamlMember(this, "Message", "String");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_12_InfoBar_Message;
                xamlMember.Setter = set_12_InfoBar_Message;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.InfoBar.TemplateSettings":
                XamlUserType type4_Get12 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                xamlMember = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_13_InfoBar_TemplateSettings;
                xamlMember.SetIsReadOnly();
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.InfoBar.Title":
                XamlUserType type4_Get13 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                xamlMember = new XamlMember(this, "Title", "String");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_14_InfoBar_Title;
                xamlMember.Setter = set_14_InfoBar_Title;
                break;
                
            
            case "Beldefen.DocumentView.WindowHandle":
                XamlUserType type17_Get = (XamlUserType)GetXamlTypeByName("Beldefen.DocumentView");
                xamlMember = new XamlMember(this, "WindowHandle", "System.Func`1<System.IntPtr>");
                xamlMember.Getter = get_15_DocumentView_WindowHandle;
                xamlMember.Setter = set_15_DocumentView_WindowHandle;
                break;
                
            
            case "Beldefen.DocumentView.SaveSigned":
                XamlUserType type17_Get1 = (XamlUserType)GetXamlTypeByName("Beldefen.DocumentView");
                xamlMember = new XamlMember(this, "SaveSigned", "System.Func`3<Byte[], String, String>");
                xamlMember.Getter = get_16_DocumentView_SaveSigned;
                xamlMember.Setter = set_16_DocumentView_SaveSigned;
                break;
                
            
            case "Beldefen.DocumentView.DocumentPath":
                XamlUserType type17_Get2 = (XamlUserType)GetXamlTypeByName("Beldefen.DocumentView");
                xamlMember = new XamlMember(this, "DocumentPath", "String");
                xamlMember.Getter = get_17_DocumentView_DocumentPath;
                xamlMember.SetIsReadOnly();
                break;
                
            
            case "Beldefen.DocumentView.ShowsOpen":
                XamlUserType type17_Get3 = (XamlUserType)GetXamlTypeByName("Beldefen.DocumentView");
                xamlMember = new XamlMember(this, "ShowsOpen", "Boolean");
                xamlMember.Setter = set_18_DocumentView_ShowsOpen;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeView.SelectionMode":
                XamlUserType type23_Get = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                xamlMember = new XamlMember(this, "SelectionMode", "Microsoft.UI.Xaml.Controls.TreeViewSelectionMode");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_19_TreeView_SelectionMode;
                xamlMember.Setter = set_19_TreeView_SelectionMode;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeView.CanDragItems":
                XamlUserType type23_Get1 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                xamlMember = new XamlMember(this, "CanDragItems", "Boolean");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_20_TreeView_CanDragItems;
                xamlMember.Setter = set_20_TreeView_CanDragItems;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeView.CanReorderItems":
                XamlUserType type23_Get2 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                xamlMember = new XamlMember(this, "CanReorderItems", "Boolean");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_21_TreeView_CanReorderItems;
                xamlMember.Setter = set_21_TreeView_CanReorderItems;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeView.ItemTemplate":
                XamlUserType type23_Get3 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                xamlMember = new XamlMember(this, "ItemTemplate", "Microsoft.UI.Xaml.DataTemplate");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_22_TreeView_ItemTemplate;
                xamlMember.Setter = set_22_TreeView_ItemTemplate;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeView.ItemContainerStyle":
                XamlUserType type23_Get4 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                xamlMember = new XamlMember(this, "ItemContainerStyle", "Microsoft.UI.Xaml.Style");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_23_TreeView_ItemContainerStyle;
                xamlMember.Setter = set_23_TreeView_ItemContainerStyle;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeView.ItemContainerStyleSelector":
                XamlUserType type23_Get5 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                xamlMember = new XamlMember(this, "ItemContainerStyleSelector", "Microsoft.UI.Xaml.Controls.StyleSelector");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_24_TreeView_ItemContainerStyleSelector;
                xamlMember.Setter = set_24_TreeView_ItemContainerStyleSelector;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeView.ItemContainerTransitions":
                XamlUserType type23_Get6 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                xamlMember = new XamlMember(this, "ItemContainerTransitions", "Microsoft.UI.Xaml.Media.Animation.TransitionCollection");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_25_TreeView_ItemContainerTransitions;
                xamlMember.Setter = set_25_TreeView_ItemContainerTransitions;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeView.ItemTemplateSelector":
                XamlUserType type23_Get7 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                xamlMember = new XamlMember(this, "ItemTemplateSelector", "Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_26_TreeView_ItemTemplateSelector;
                xamlMember.Setter = set_26_TreeView_ItemTemplateSelector;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeView.ItemsSource":
                XamlUserType type23_Get8 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                xamlMember = new XamlMember(this, "ItemsSource", "Object");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_27_TreeView_ItemsSource;
                xamlMember.Setter = set_27_TreeView_ItemsSource;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeView.RootNodes":
                XamlUserType type23_Get9 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                xamlMember = new XamlMember(this, "RootNodes", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                xamlMember.Getter = get_28_TreeView_RootNodes;
                xamlMember.SetIsReadOnly();
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Children":
                XamlUserType type29_Get = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                xamlMember = new XamlMember(this, "Children", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                xamlMember.Getter = get_29_TreeViewNode_Children;
                xamlMember.SetIsReadOnly();
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Content":
                XamlUserType type29_Get1 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                xamlMember = new XamlMember(this, "Content", "Object");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_30_TreeViewNode_Content;
                xamlMember.Setter = set_30_TreeViewNode_Content;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Depth":
                XamlUserType type29_Get2 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                xamlMember = new XamlMember(this, "Depth", "Int32");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_31_TreeViewNode_Depth;
                xamlMember.SetIsReadOnly();
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasChildren":
                XamlUserType type29_Get3 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                xamlMember = new XamlMember(this, "HasChildren", "Boolean");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_32_TreeViewNode_HasChildren;
                xamlMember.SetIsReadOnly();
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasUnrealizedChildren":
                XamlUserType type29_Get4 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                xamlMember = new XamlMember(this, "HasUnrealizedChildren", "Boolean");
                xamlMember.Getter = get_33_TreeViewNode_HasUnrealizedChildren;
                xamlMember.Setter = set_33_TreeViewNode_HasUnrealizedChildren;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.IsExpanded":
                XamlUserType type29_Get5 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                xamlMember = new XamlMember(this, "IsExpanded", "Boolean");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_34_TreeViewNode_IsExpanded;
                xamlMember.Setter = set_34_TreeViewNode_IsExpanded;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Parent":
                XamlUserType type29_Get6 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                xamlMember = new XamlMember(this, "Parent", "Microsoft.UI.Xaml.Controls.TreeViewNode");
                xamlMember.Getter = get_35_TreeViewNode_Parent;
                xamlMember.SetIsReadOnly();
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeView.SelectedItem":
                XamlUserType type23_Get10 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                xamlMember = new XamlMember(this, "SelectedItem", "Object");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_36_TreeView_SelectedItem;
                xamlMember.Setter = set_36_TreeView_SelectedItem;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeView.SelectedItems":
                XamlUserType type23_Get11 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                xamlMember = new XamlMember(this, "SelectedItems", "System.Collections.Generic.IList`1<Object>");
                xamlMember.Getter = get_37_TreeView_SelectedItems;
                xamlMember.SetIsReadOnly();
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeView.SelectedNode":
                XamlUserType type23_Get12 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                xamlMember = new XamlMember(this, "SelectedNode", "Microsoft.UI.Xaml.Controls.TreeViewNode");
                xamlMember.Getter = get_38_TreeView_SelectedNode;
                xamlMember.Setter = set_38_TreeView_SelectedNode;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeView.SelectedNodes":
                XamlUserType type23_Get13 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeView");
                xamlMember = new XamlMember(this, "SelectedNodes", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                xamlMember.Getter = get_39_TreeView_SelectedNodes;
                xamlMember.SetIsReadOnly();
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.ProgressRing.IsActive":
                XamlUserType type32_Get = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                xamlMember = new XamlMember(this, "IsActive", "Boolean");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_40_ProgressRing_IsActive;
                xamlMember.Setter = set_40_ProgressRing_IsActive;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.ProgressRing.IsIndeterminate":
                XamlUserType type32_Get1 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                xamlMember = new XamlMember(this, "IsIndeterminate", "Boolean");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_41_ProgressRing_IsIndeterminate;
                xamlMember.Setter = set_41_ProgressRing_IsIndeterminate;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.ProgressRing.Maximum":
                XamlUserType type32_Get2 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                xamlMember = new XamlMember(this, "Maximum", "Double");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_42_ProgressRing_Maximum;
                xamlMember.Setter = set_42_ProgressRing_Maximum;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.ProgressRing.Minimum":
                XamlUserType type32_Get3 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                xamlMember = new XamlMember(this, "Minimum", "Double");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_43_ProgressRing_Minimum;
                xamlMember.Setter = set_43_ProgressRing_Minimum;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.ProgressRing.TemplateSettings":
                XamlUserType type32_Get4 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                xamlMember = new XamlMember(this, "TemplateSettings", "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings");
                xamlMember.Getter = get_44_ProgressRing_TemplateSettings;
                xamlMember.SetIsReadOnly();
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.ProgressRing.Value":
                XamlUserType type32_Get5 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ProgressRing");
                xamlMember = new XamlMember(this, "Value", "Double");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_45_ProgressRing_Value;
                xamlMember.Setter = set_45_ProgressRing_Value;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeViewItem.CollapsedGlyph":
                XamlUserType type35_Get = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                xamlMember = new XamlMember(this, "CollapsedGlyph", "String");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_46_TreeViewItem_CollapsedGlyph;
                xamlMember.Setter = set_46_TreeViewItem_CollapsedGlyph;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeViewItem.ExpandedGlyph":
                XamlUserType type35_Get1 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                xamlMember = new XamlMember(this, "ExpandedGlyph", "String");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_47_TreeViewItem_ExpandedGlyph;
                xamlMember.Setter = set_47_TreeViewItem_ExpandedGlyph;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeViewItem.GlyphBrush":
                XamlUserType type35_Get2 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                xamlMember = new XamlMember(this, "GlyphBrush", "Microsoft.UI.Xaml.Media.Brush");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_48_TreeViewItem_GlyphBrush;
                xamlMember.Setter = set_48_TreeViewItem_GlyphBrush;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeViewItem.GlyphOpacity":
                XamlUserType type35_Get3 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                xamlMember = new XamlMember(this, "GlyphOpacity", "Double");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_49_TreeViewItem_GlyphOpacity;
                xamlMember.Setter = set_49_TreeViewItem_GlyphOpacity;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeViewItem.GlyphSize":
                XamlUserType type35_Get4 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                xamlMember = new XamlMember(this, "GlyphSize", "Double");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_50_TreeViewItem_GlyphSize;
                xamlMember.Setter = set_50_TreeViewItem_GlyphSize;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeViewItem.HasUnrealizedChildren":
                XamlUserType type35_Get5 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                xamlMember = new XamlMember(this, "HasUnrealizedChildren", "Boolean");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_51_TreeViewItem_HasUnrealizedChildren;
                xamlMember.Setter = set_51_TreeViewItem_HasUnrealizedChildren;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeViewItem.IsExpanded":
                XamlUserType type35_Get6 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                xamlMember = new XamlMember(this, "IsExpanded", "Boolean");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_52_TreeViewItem_IsExpanded;
                xamlMember.Setter = set_52_TreeViewItem_IsExpanded;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeViewItem.ItemsSource":
                XamlUserType type35_Get7 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                xamlMember = new XamlMember(this, "ItemsSource", "Object");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_53_TreeViewItem_ItemsSource;
                xamlMember.Setter = set_53_TreeViewItem_ItemsSource;
                break;
                
            
            case "Microsoft.UI.Xaml.Controls.TreeViewItem.TreeViewItemTemplateSettings":
                XamlUserType type35_Get8 = (XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewItem");
                xamlMember = new XamlMember(this, "TreeViewItemTemplateSettings", "Microsoft.UI.Xaml.Controls.TreeViewItemTemplateSettings");
                xamlMember.SetIsDependencyProperty();
                xamlMember.Getter = get_54_TreeViewItem_TreeViewItemTemplateSettings;
                xamlMember.SetIsReadOnly();
                break;
            }
            return xamlMember;        
        }
    }
}
