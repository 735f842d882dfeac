/*
 * Uniform grid that picks a near-square layout before each measure: columns are the ceiling of the
 * square root of the child count and rows cover the rest, so 5 children give 3 columns and 2 rows.
 */
using System;
using System.Windows.Controls.Primitives;
using System.Windows;

namespace CalvaVo.Views
{
    public class UniformRectGrid : UniformGrid
    {
        protected override Size MeasureOverride(Size constraint)
        {
            int childrenCount = Children.Count;

            if (childrenCount > 0)
            {
                Columns = (int)Math.Ceiling(Math.Sqrt(childrenCount));
                Rows = (int)Math.Ceiling((double)childrenCount / Columns);
            }

            return base.MeasureOverride(constraint);
        }
    }
}
