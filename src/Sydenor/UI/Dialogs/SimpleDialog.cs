/*
 * Builds a dialog from the shared basic dialog template, with a title, optional body text and a
 * row of styled buttons. The protected constructor finds the TitleLabel, TextLabel and Buttons
 * elements in the given tree, and the public constructor and Create then fill them. Each
 * ButtonDefinition becomes a Button whose click calls its action with this dialog.
 */
using System;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens;
using UnityEngine.UIElements;

namespace Sydenor.UI.Dialogs
{
    public class SimpleDialog : DialogBase
    {
        public enum ButtonStyle
        {
            Active,
            Neutral,
            Passive,
            Destructive,
        }

        /// <summary>
        /// style picks a USS class, text is shown upper-cased, and action runs on click with the
        /// dialog.
        /// </summary>
        public struct ButtonDefinition
        {
            public ButtonStyle style;
            public string text;
            public Action<SimpleDialog> action;

            /// <summary>
            /// Wraps the parameterless callback so it ignores the dialog argument; a null action
            /// becomes a no-op.
            /// </summary>
            public ButtonDefinition(ButtonStyle style, string text, Action action)
            {
                this.style = style;
                this.text = text;
                this.action = x => action?.Invoke();
            }


            public ButtonDefinition(ButtonStyle style, string text, Action<SimpleDialog> action)
            {
                this.style = style;
                this.text = text;
                this.action = action;
            }
        }

        private Label titleLabel;
        private Label textLabel;
        private VisualElement buttonContainer;

        public override VisualElement Root { get; }

        public string Title
        {
            get => titleLabel.text;
            set => titleLabel.text = value;
        }

        public string Text
        {
            get => textLabel.text;
            set
            {
                textLabel.text = value;
                // Hides the label when the text is null or empty, so no blank line remains.
                textLabel.SetDisplay(!string.IsNullOrEmpty(value));
            }
        }

        public static SimpleDialog Create(string title, string text, params ButtonDefinition[] buttons)
        {
            var view = ScreensManager.BasicDialogAsset.Instantiate();
            return new SimpleDialog(view, title, text, buttons);
        }

        /// <summary>
        /// Subclasses can pass their own tree. If a named element is missing, Q returns null, and
        /// the Title, Text or button setters then fail.
        /// </summary>
        protected SimpleDialog(VisualElement root)
        {
            Root = root;

            titleLabel = root.Q<Label>("TitleLabel");
            textLabel = root.Q<Label>("TextLabel");
            buttonContainer = root.Q("Buttons");
        }

        public SimpleDialog(VisualElement root, string title, string text, params ButtonDefinition[] buttons) : this(root)
        {
            Title = title;
            Text = text;
            SetButtons(buttons);
        }

        public void SetButtons(params ButtonDefinition[] buttons)
        {
            buttonContainer.Clear();

            // Existing buttons are removed first, and a null array is treated as no buttons.
            foreach (var button in buttons ?? Array.Empty<ButtonDefinition>())
            {
                AddButton(button);
            }
        }

        public void AddButton(ButtonDefinition button)
        {
            // text must not be null, since ToUpper is called on it.
            var b = new Button { text = button.text.ToUpper() };
            b.style.marginLeft = b.style.marginRight = 8;
            b.AddToClassList("medium");

            // Style values outside the enum fall back to the default class.
            string color = button.style switch
            {
                ButtonStyle.Active => "highlight",
                ButtonStyle.Neutral => "default",
                ButtonStyle.Passive => "alternative",
                ButtonStyle.Destructive => "danger",
                _ => "default"
            };

            b.AddToClassList(color);
            // button is a copy of the struct, so changing the caller's definition afterwards does
            // not affect this handler.
            b.clicked += () => button.action?.Invoke(this);
            buttonContainer.Add(b);
        }
    }
}
