/*
 * Event arguments that carry an optional sequence of objects as Data and a settable RepeatEvent
 * flag; the constructor only stores the given sequence.
 */
using Newtonsoft.Json;
using System;
using System.CodeDom;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Windows;
using System.Windows.Controls;

namespace CalvaVo.Utilities
{
    internal class DelayEventTimerArgs : EventArgs
    {
        public bool RepeatEvent { get; set; }
        public IEnumerable<object>? Data { get; set; }

        public DelayEventTimerArgs(IEnumerable<object> data)
        {
            Data = data;
        }
    }

}
