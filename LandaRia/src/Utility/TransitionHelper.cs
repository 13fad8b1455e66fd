/*
 * Supplies overridable transition defaults: nothing to render, and already complete.
 */
using System.Collections.Generic;
using NUtility;

namespace LandaRia.Utility
{
    public class TransitionHelper
    {
        public virtual List<UiElement> GetRenderList()
        {
            // Returns a new empty list on each call, so callers can change it.
            return new List<UiElement>();
        }

        public virtual bool IsComplete()
        {
            return true;
        }
    }
}
