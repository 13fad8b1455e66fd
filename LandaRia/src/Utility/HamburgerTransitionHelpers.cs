/*
 * Animates a switch between two sets of UI elements over 200 ms. On each frame, every element gets
 * an override that shifts it sideways by up to 30 units and changes its alpha. The constructors
 * copy both lists without duplicates and decide whether to animate at all. The caller then polls
 * GetRenderList each frame, which works out the elapsed time and writes the overrides, and
 * IsComplete, which turns true once time runs out. HamburgerInTransitionHelper moves the outgoing
 * set right while the incoming set slides in from the left, and HamburgerOutTransitionHelper
 * mirrors these directions.
 */
using System;
using System.Collections.Generic;

using NUtility;

namespace LandaRia.Utility {
  public class HamburgerInTransitionHelper : TransitionHelper {
    /// <summary>
    /// Progress is a percentage of this length, so 50 ms gives 25.
    /// </summary>
    int animationDurationMS = 200;
    /// <summary>
    /// Set when the object is made, so any time before the first GetRenderList call counts toward
    /// the animation.
    /// </summary>
    DateTime animationStartTime = DateTime.Now;
    List<UiElement> zoomInRenderList;
    List<UiElement> zoomOutRenderList;
    bool animationEnabled;
    bool animating;

    /// <summary>
    /// Either list may be null and is then kept as an empty list. Repeats are dropped by
    /// List.Contains, so each element gets one override per frame and appears once in the render
    /// list.
    /// </summary>
    public HamburgerInTransitionHelper(List<UiElement> zoomOutRenderList, List<UiElement> zoomInRenderList) {
      this.zoomOutRenderList = new List<UiElement>();
      List<UiElement> usedOut = new List<UiElement>();
      if(zoomOutRenderList != null) {
        foreach(UiElement element in zoomOutRenderList) {
          if(!usedOut.Contains(element)) {
            usedOut.Add(element);
            this.zoomOutRenderList.Add(element);
          }
        }
      }
      this.zoomInRenderList = new List<UiElement>();
      List<UiElement> usedIn = new List<UiElement>();
      if(zoomInRenderList != null) {
        foreach(UiElement element in zoomInRenderList) {
          if(!usedIn.Contains(element)) {
            usedIn.Add(element);
            this.zoomInRenderList.Add(element);
          }
        }
      }

      animating = true;
      // Animation is on unless the setting is false. When it is off, or when both lists are null,
      // the helper is complete at once and GetRenderList returns an empty list.
      animationEnabled = SettingsHelper.GetInstance().GetSetting<bool>("/Settings/General/EnableAnimation", true);
      if(!animationEnabled) {
        animating = false;
      }
      if(zoomOutRenderList == null && zoomInRenderList == null) {
        animating = false;
      }

      if(animating) {
        // If the first element of either list has a name starting with screensaver, the start is
        // moved 5 seconds back. The first GetRenderList then already sees more than 200 ms and
        // ends the transition without any moving frame.
        if(zoomOutRenderList != null && zoomOutRenderList.Count > 0 && zoomOutRenderList[0].name.ToLower().StartsWith("screensaver")) {
          animationStartTime = DateTime.Now.AddSeconds(-5);
        }
        else if(zoomInRenderList != null && zoomInRenderList.Count > 0 && zoomInRenderList[0].name.ToLower().StartsWith("screensaver")) {
          animationStartTime = DateTime.Now.AddSeconds(-5);
        }
      }
    }

    /// <summary>
    /// Returns the de-duplicated outgoing list, the same instance whose elements' overrides this
    /// helper sets and clears.
    /// </summary>
    public List<UiElement> GetExtras() {
      return zoomOutRenderList;
    }

    public override List<UiElement> GetRenderList() {
      List<UiElement> renderList = new List<UiElement>();

      TimeSpan t = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
      // Once past the duration, the outgoing overrides are cleared so those elements draw at their
      // own rect and alpha again, and the frame returns an empty list.
      if(t.TotalMilliseconds > animationDurationMS) {
        if(zoomOutRenderList != null) {
          foreach(UiElement element in zoomOutRenderList) {
            element.overrides = null;
          }
        }
        animating = false;
      }    

      if(animating) {
        if(zoomOutRenderList != null) {
          // Elapsed percent: at 100 ms this is 50, which gives an offset of 15 to the right.
          float percent = (float)((100.0 / animationDurationMS) * t.TotalMilliseconds);
          float offset = 0.3f * percent;
          foreach(UiElement element in zoomOutRenderList) {
            element.overrides = new Direct3DHelper.ElementOverrides();
            element.overrides.relativeRect = new System.Drawing.RectangleF(element.rect.Left + offset, element.rect.Top, element.rect.Width, element.rect.Height);
            // The outgoing set fades toward 40 rather than 0. With element alpha 100, it is 100 at
            // the start, 70 at 50 percent and 40 at the end.
            element.overrides.alpha = 40 + (int)(0.6 * (element.alpha / 100.0f * (100 - percent)));
          }
          renderList.AddRange(zoomOutRenderList);
        }

        if(zoomInRenderList != null) {
          // Here percent counts down from 100, so the incoming set starts 30 units left of its
          // rect and reaches it at the end. At 50 ms, percent is 75 and the offset is 22.5.
          float percent = 100 - (float)((100.0 / animationDurationMS) * t.TotalMilliseconds);
          float offset = 0.30f * percent;
          int debugCount = 0;
          foreach(UiElement element in zoomInRenderList) {
            element.overrides = new Direct3DHelper.ElementOverrides();
            element.overrides.relativeRect = new System.Drawing.RectangleF(element.rect.Left - offset, element.rect.Top, element.rect.Width, element.rect.Height);
            // 100 - percent is the elapsed percent again, so an element with alpha 100 has 25 at
            // 50 ms.
            element.overrides.alpha = (int)(element.alpha / 100.0f * (100 - percent));
            if(debugCount == 0) {
              Logger.Debug("alpha = " + element.overrides.alpha);
            }
            debugCount++;
          }
          renderList.AddRange(zoomInRenderList);
          // This catches an elapsed time of exactly 200 ms, which passes the earlier greater-than
          // test. That frame is drawn at the end positions, and the transition then reports
          // complete.
          if(t.TotalMilliseconds >= animationDurationMS) {
            animating = false;
          }
        }
      }

      return renderList;
    }

    public override bool IsComplete() {
      return !animating;
    }
  }

  /// <summary>
  /// Plays the reverse direction: the outgoing set slides left and fades to 0 while the incoming
  /// set comes in from the right.
  /// </summary>
  public class HamburgerOutTransitionHelper : TransitionHelper {
    int animationDurationMS = 200;
    DateTime animationStartTime = DateTime.Now;
    List<UiElement> zoomInRenderList;
    List<UiElement> zoomOutRenderList;
    bool animationEnabled;
    bool animating;

    public HamburgerOutTransitionHelper(List<UiElement> zoomOutRenderList, List<UiElement> zoomInRenderList) {
      animationStartTime = DateTime.Now;

      this.zoomOutRenderList = new List<UiElement>();
      List<UiElement> usedOut = new List<UiElement>();
      if(zoomOutRenderList != null) {
        foreach(UiElement element in zoomOutRenderList) {
          if(!usedOut.Contains(element)) {
            usedOut.Add(element);
            this.zoomOutRenderList.Add(element);
          }
        }
      }
      this.zoomInRenderList = new List<UiElement>();
      List<UiElement> usedIn = new List<UiElement>();
      if(zoomInRenderList != null) {
        foreach(UiElement element in zoomInRenderList) {
          if(!usedIn.Contains(element)) {
            usedIn.Add(element);
            this.zoomInRenderList.Add(element);
          }
        }
      }

      animating = true;
      animationEnabled = SettingsHelper.GetInstance().GetSetting<bool>("/Settings/General/EnableAnimation", true);
      if(!animationEnabled) {
        animating = false;
      }
      if(zoomOutRenderList == null && zoomInRenderList == null) {
        animating = false;
      }

      if(animating) {
        if(zoomOutRenderList != null && zoomOutRenderList.Count > 0 && zoomOutRenderList[0].name.ToLower().StartsWith("screensaver")) {
          animationStartTime = DateTime.Now.AddSeconds(-5);
        }
        else if(zoomInRenderList != null && zoomInRenderList.Count > 0 && zoomInRenderList[0].name.ToLower().StartsWith("screensaver")) {
          animationStartTime = DateTime.Now.AddSeconds(-5);
        }
      }
    }

    public override List<UiElement> GetRenderList() {
      List<UiElement> renderList = new List<UiElement>();

      TimeSpan t = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
      // Once the duration has passed, the overrides on both lists are cleared, returning every
      // element to its own rect and alpha.
      if(t.TotalMilliseconds > animationDurationMS) {
        if(zoomOutRenderList != null) {
          foreach(UiElement element in zoomOutRenderList) {
            element.overrides = null;
          }
        }
        if(zoomInRenderList != null) {
          foreach(UiElement element in zoomInRenderList) {
            element.overrides = null;
          }
        }
        animating = false;
      }

      if(animating) {
        if(zoomOutRenderList != null) {
          float percent = (float)((100.0 / animationDurationMS) * t.TotalMilliseconds);
          float offset = 0.3f * percent;
          foreach(UiElement element in zoomOutRenderList) {
            element.overrides = new Direct3DHelper.ElementOverrides();
            // Moves left by up to 30 units and fades fully to 0, so alpha 100 gives 50 at 100 ms.
            element.overrides.relativeRect = new System.Drawing.RectangleF(element.rect.Left - offset, element.rect.Top, element.rect.Width, element.rect.Height);
            element.overrides.alpha = (int)(element.alpha / 100.0f * (100 - percent));
          }
          renderList.AddRange(zoomOutRenderList);
        }

        if(zoomInRenderList != null) {
          float percent = 100 - (float)((100.0 / animationDurationMS) * t.TotalMilliseconds);
          float offset = 0.30f * percent;
          int debugCount = 0;
          foreach(UiElement element in zoomInRenderList) {
            element.overrides = new Direct3DHelper.ElementOverrides();
            // Starts 30 units right of its rect and shifts left onto it as percent counts down
            // from 100.
            element.overrides.relativeRect = new System.Drawing.RectangleF(element.rect.Left + offset, element.rect.Top, element.rect.Width, element.rect.Height);
            element.overrides.alpha = (int)(element.alpha / 100.0f * (100 - percent));
            if(debugCount == 0) {
              Logger.Debug("alpha = " + element.overrides.alpha);
            }
            debugCount++;
          }
          renderList.AddRange(zoomInRenderList);

          if(t.TotalMilliseconds >= animationDurationMS) {
            animating = false;
          }
        }
      }

      return renderList;
    }

    /// <summary>
    /// True once a frame has passed the duration, or at once if the animation was never started.
    /// </summary>
    public override bool IsComplete() {
      return !animating;
    }
  }
}
