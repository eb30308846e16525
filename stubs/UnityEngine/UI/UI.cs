// Stand-in for Unity's UI (Canvas, and UnityEngine.UI: Graphic, Text, Image, Selectable, Button, Toggle,
// Slider, InputField), written from the game's calls. Nothing is drawn; the host presses, toggles,
// slides and types through the members below.
using System;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public partial class Graphic : Behaviour
    {
        public virtual Color color { get; set; } = Color.white;
    }

    public partial class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public partial class Image : Graphic { }

    public partial class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;

        public bool IsInteractable() { return interactable; }
        public bool IsActive() { return isActiveAndEnabled; }
    }

    public partial class Button : Selectable
    {
        [Serializable] public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        /// <summary>Stand-in extra: a pointer click (does nothing when inactive or not interactable).</summary>
        public bool Press()
        {
            if (!IsActive() || !IsInteractable()) return false;
            onClick.Invoke();
            return true;
        }
    }

    public partial class Toggle : Selectable
    {
        [Serializable] public partial class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged { get; } = new ToggleEvent();
        bool m_IsOn;

        /// <summary>Setting a new value raises onValueChanged.</summary>
        public bool isOn {
            get { return m_IsOn; }
            set {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public partial class Slider : Selectable
    {
        [Serializable] public partial class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged { get; } = new SliderEvent();
        public float minValue { get; set; } = 0f;
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        float m_Value;

        /// <summary>Clamped to minValue..maxValue (and rounded with wholeNumbers); a new value raises
        /// onValueChanged.</summary>
        public float value {
            get { return m_Value; }
            set {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) v = (float)Math.Round(v);
                if (m_Value == v) return;
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public partial class InputField : Selectable
    {
        [Serializable] public partial class SubmitEvent : UnityEvent<string> { }
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();
        /// <summary>The Text that shows the field's text.</summary>
        public Text textComponent { get; set; }
        string m_Text = "";
        [NonSerialized] bool editing;

        /// <summary>Setting a new text shows it.</summary>
        public string text {
            get { return m_Text; }
            set {
                m_Text = value ?? "";
                if (textComponent) textComponent.text = m_Text;
            }
        }

        /// <summary>Ends an edit in progress, which raises onEndEdit; nothing when none is.</summary>
        public void DeactivateInputField()
        {
            if (!editing) return;
            editing = false;
            onEndEdit.Invoke(m_Text);
        }

        /// <summary>Stand-in extra: the player selects the field, types TEXT and leaves it
        /// (onEndEdit). Does nothing when inactive or not interactable.</summary>
        public bool TypeAndEndEdit(string value)
        {
            if (!IsActive() || !IsInteractable()) return false;
            editing = true;
            text = value;
            DeactivateInputField();
            return true;
        }
    }
}
