using System;

//One-dimensional drag-selection. Shared so the Dev roster panel and any other
//flat list of checkboxes paint identically — dragging out of a box sets every
//box it crosses to the same value, and shift-click fills the run between.
//Only one of these runs at a time; the painted value is fixed at Press and
//held until the next mouse-up.
internal sealed class ArenaPaintSelection
{
    private int  anchor = -1;
    private bool painting;
    private bool value;

    internal bool Painting => painting;

    //On the first box pressed, whether it is turned on or off; every box
    //painted up to release is set to the same state
    internal void Press(int index, bool range, Func<int, bool> get, Action<int, bool> set)
    {
        // The new state is the opposite of the pressed box, so a drag started on a checked box
        // unchecks.
        var setting = !get(index);

        // Without an earlier press since Reset, shift-click acts as a plain press.
        if (range && anchor >= 0)
        {
            //Fill the run between the anchor and here
            for (int a = Math.Min(anchor, index), b = Math.Max(anchor, index), i = a; i <= b; i++)
                if (get(i) != setting) set(i, setting);
        }
        else set(index, setting);

        anchor   = index;
        painting = true;
        value    = setting;
    }

    //held is whether the button still is; dragging over a box or row sets that
    //box, and the drag stops the moment the button lifts anywhere
    internal void Drag(int index, bool held, Func<int, bool> get, Action<int, bool> set)
    {
        if (!painting) return;

        // Release is only seen through Drag; until then painting stays on.
        if (!held)
        {
            painting = false;
            return;
        }

        // A negative index means the pointer is over no box and is ignored.
        if (index >= 0 && get(index) != value)
        {
            set(index, value);
            // The anchor follows the last box changed, so a later shift-click fills from there.
            anchor = index;
        }
    }

    //Forget the anchor too, so a shift-click after reopening starts fresh
    internal void Reset()
    {
        painting = false;
        anchor   = -1;
    }
}
