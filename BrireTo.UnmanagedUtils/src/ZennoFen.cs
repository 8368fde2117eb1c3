using System;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Некоторые сведения об общих сборках см. в следующем разделе.
// Следует задать все значения атрибутов для сборки.
[assembly: AssemblyTitleAttribute("QuareLix")]
[assembly: AssemblyDescriptionAttribute("")]
[assembly: AssemblyConfigurationAttribute("")]
[assembly: AssemblyCompanyAttribute("")]
[assembly: AssemblyProductAttribute("QuareLix")]
[assembly: AssemblyCopyrightAttribute("Copyright  © 2023")]
[assembly: AssemblyTrademarkAttribute("")]
[assembly: AssemblyCultureAttribute("")]
[assembly: CLSCompliantAttribute(true)]
[assembly: ComVisibleAttribute(false)]
[assembly: Guid("7f0b60e3-5c81-4b8f-8c2c-674951f86a61")]
[assembly: NeutralResourcesLanguageAttribute("")]
