/*
 * Acts as a placeholder for a missing item in data binding. Reading the property named by
 * DynamicMemberPath or SelectedValuePath returns "None", any other property returns null, and
 * writes are accepted and discarded.
 */
using System.Dynamic;

namespace CalvaVo.Utilities.Controls;

public class DynamicNone : DynamicObject
{
    public string DynamicMemberPath { get; set; } = "Name";

    public string SelectedValuePath { get; set; } = "Name";

    public override bool TryGetMember(GetMemberBinder binder, out object result)
    {
        if (binder.Name == DynamicMemberPath || binder.Name == SelectedValuePath)
        {
            result = "None";
        }
        else
        {
            result = null;
        }

        return true;
    }

    public override bool TrySetMember(SetMemberBinder binder, object value)
    {
        return true;
    }
}
