/*
 * Attribute whose public field holds the view model Type it associates.
 */
using System;

namespace BrireTo.SDK.LDViewModelsStd.Utilities;

public class ViewModelTypeAttribute : Attribute
{
	public Type ViewModelType;

	public ViewModelTypeAttribute(Type viewModelType)
	{
		ViewModelType = viewModelType;
	}
}
