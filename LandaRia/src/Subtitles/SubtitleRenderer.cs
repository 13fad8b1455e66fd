/*
 * Base renderer whose members do nothing or return empty results, with GetRenderList building a
 * new empty list each call.
 */
using System;
using System.Collections.Generic;
using NUtility;

namespace LandaRia.Subtitles {
    public class SubtitleRenderer {

        public virtual String SetStreamPosition(double position) {
            return "";
        }

        public virtual void Dispose() {
        }

        public virtual void Clear() {
        }

        public virtual List<UiElement> GetRenderList() {
            return new List<UiElement>();
        }
    }
}
