/*
 * Sorts HID elements into four groups: the first Generic Desktop X element, the first Y element,
 * other special-usage inputs, and hat switches as features. TryAddElement does the routing.
 * GetAllElements and the count and index members read the groups back in X, Y, inputs, features
 * order. ReleaseElements nulls every group, after which the list-based members throw
 * NullReferenceException.
 */
using System.Collections.Generic;
using Rewired.Utils;

sealed class HidStickData {

    // Elements with usage X and Y on the Generic Desktop page
    private HidElement firstElement;
    private HidElement lastElement;

    // Other input elements
    private List<HidElement> inputElements;

    // Feature elements
    private List<HidElement> featureElements;

    public HidStickData() {
        this.firstElement = null;
        this.lastElement = null;
        this.inputElements = new List<HidElement>();
        this.featureElements = new List<HidElement>();
    }

    /// <summary>
    /// The finalizer only drops references and releases nothing native.
    /// </summary>
    ~HidStickData() {
        ReleaseElements();
    }

    public void ReleaseElements() {
        this.firstElement = null;
        this.lastElement = null;
        this.inputElements = null;
        this.featureElements = null;
    }

    /// <summary>
    /// Adds the element to one of the internal collections.
    /// </summary>
    /// <param name="element">Element to add</param>
    /// <returns>true if element was added, false otherwise</returns>
    public bool TryAddElement(HidElement element) {

        // Get usage
        HidUsage usage = element.Usage;

        // Get usagePage for element
        ushort usagePageID = usage.UsagePage;
        // Elements on unsupported pages return false and are not stored.
        if(!UsageComparer.IsSupportedUsagePage(usagePageID)) return false; // unsupported usagePage

        // Get usage for element
        ushort usageID = usage.UsageId;

        bool matched = false;

        // A special-usage element is always stored: in the X or Y slot if that slot is free,
        // otherwise in inputElements. For example, a second page-1 usage-48 element finds
        // firstElement already set, so matched stays false and the element falls through to
        // inputElements.
        if(element.IsSpecialUsage) {

            if(usagePageID == 1) { // Generic Desktop
                switch(usageID) {

                    // X
                    case 48:
                        // Only the first X element fills the slot, and later ones become ordinary
                        // inputs.
                        if(this.firstElement == null) {
                            this.firstElement = element;
                            matched = true;
                        }
                        break;

                    // Y
                    case 49:
                        if(this.lastElement == null) {
                            this.lastElement = element;
                            matched = true;
                        }
                        break;

                    default: break;
                }
                if(!matched) {
                    inputElements.Add(element);
                    matched = true;
                }
            } else {
                inputElements.Add(element);
                matched = true;
            }

        } else if(UsageComparer.IsHatSwitch(usagePageID, usageID)) {
            featureElements.Add(element);
            matched = true;
        }
        return matched;
    }

    /// <summary>
    /// Builds a new list on each call, so changing it leaves the stored groups untouched.
    /// </summary>
    public List<HidElement> GetAllElements() {
        List<HidElement> list = new List<HidElement>();
        if(this.firstElement != null) list.Add(this.firstElement);
        if(this.lastElement != null) list.Add(this.lastElement);

        int i;
        for(i = 0; i < this.inputElements.Count; i++) { list.Add(this.inputElements[i]); }
        for(i = 0; i < this.featureElements.Count; i++) { list.Add(this.featureElements[i]); }

        return list;
    }

    public HidElement FirstElement { get { return this.firstElement; } }
    public HidElement LastElement { get { return this.lastElement; } }

    public int InputCount { get { return this.inputElements.Count; } }
    /// <summary>
    /// The index goes straight to List, so an out-of-range value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public HidElement GetInputElement(int i) { return this.inputElements[i]; }

    // Includes the first and last elements but not the feature elements
    public int TotalCount { get { return InputCount + (this.firstElement == null? 0 : 1) + (this.lastElement == null? 0 : 1); } }

    public int FeatureCount { get { return this.featureElements.Count; } }
    public HidElement GetFeatureElement(int i) { return this.featureElements[i]; }

    /// <summary>
    /// True when any of the four groups holds an element.
    /// </summary>
    public bool HasElements {
        get {
            if(this.firstElement != null || this.lastElement != null || this.inputElements.Count > 0) return true;
            if(this.featureElements.Count > 0) return true;
            return false;
        }
    }
}
