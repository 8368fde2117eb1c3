using CefSharp;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Exceptions;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.Tools.WinSpecific.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NodaTime;
using Syncfusion.UI.Xaml.TreeView;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ConsoleHelper = BrireTo.SelmeVex.VelmeRa.Utilities.ConsoleHelper;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    using LDStrings = BrireTo.SDK.MimeMex.Properties.Resources;

    public partial class MeterViewModel : BaseViewModel, IAsyncInitialization, IHtmlViewLayout
    {
        #region LOCAL/PRIVATE METHODS

        #endregion // LOCAL/PRIVATE METHODS
    }
}
