/*
 * Shows a text message over the AR scene when playback reaches an in-ride message model's frame,
 * and hides it after the message's duration or when the frame seeks away. OnUpdate does all the
 * work and must be called repeatedly by its owner. It rebuilds the message list when the model
 * count changes or a replacement finishes, then compares the scene's current frame with the
 * previous one to either scan for a message or hide. The fields lastFrame, lastModelCount and
 * currentMessage carry state between calls.
 */
using Sydenor.UI.Elements.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Object;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Common.InRideInstructions
{
    public class InRideInstructionWidget
    {
        private const string HiddenClassName = "hidden";
        /// <summary>
        /// A forward step larger than this many frames between two updates counts as a seek, so the
        /// message is hidden instead of scanning the skipped range.
        /// </summary>
        private const float MaxAllowedJump = 10f;

        private readonly VisualElement container;
        private readonly Label instructionLabel;

        private List<Message> messages = new();
        private Message currentMessage;
        private double currentMessageStartTime;

        /// <summary>
        /// -1 means no frame seen yet, so the first observed frame is only recorded and never
        /// triggers a message.
        /// </summary>
        private float lastFrame = -1f;
        private int lastModelCount;
        private readonly ARProjectController arProjectController;
        
        private bool onReplacementOccuredRegistered;

        public InRideInstructionWidget(VisualElement root, ARProjectController projectController)
        {
            arProjectController = projectController;
            var widget = ScreensManager.InRideMessageAsset.CloneTree();
            root.Add(widget);
            widget.pickingMode = PickingMode.Ignore;
            
            // Queries run on root after the clone is added, so they find the first element with
            // that name anywhere under root.
            container = root.AssertQ("Background");
            instructionLabel = root.AssertQ<Label>("Label");

            instructionLabel.enableRichText = true;
            container.AddToClassList(HiddenClassName);
        }

        public void OnUpdate()
        {
            if (arProjectController.SceneController == null)
            {
                return;
            }
            
            // The subscription is made on the first update where SceneController is set, and only
            // once.
            if (!onReplacementOccuredRegistered)
            {
                arProjectController.ModelsController.ReplacementFinished += OnReplacementOccured;
                onReplacementOccuredRegistered = true;
            }
            
            // Changes are detected by count alone; a replacement that keeps the count is caught
            // through OnReplacementOccured.
            var modelsCount = arProjectController.SceneController.GetModels().Count();
            if (modelsCount != lastModelCount)
            {
                OnModelListChanged();
                lastModelCount = modelsCount;
            }

            var frame = arProjectController.SceneController.CurrentFrame;
            // Approximately keeps tiny float differences from counting as a frame change.
            if (!Mathf.Approximately(lastFrame, frame))
            {
                if (lastFrame >= 0f)
                {
                    // Example: lastFrame 100 and frame 115 hides the message; frame 105 scans the
                    // range 100 to 105.
                    if (frame < lastFrame || frame > lastFrame + MaxAllowedJump)
                    {
                        Hide();
                    }
                    else
                    {
                        OnFrameChanged(frame);
                    }
                }
                
                lastFrame = frame;
            }
            
            // Time.time is in seconds, matching Duration.TotalSeconds.
            if (currentMessage != null && Time.time - currentMessageStartTime > currentMessage.Duration.TotalSeconds)
            {
                Hide();
            }
        }
        
        private void OnReplacementOccured()
        {
            // No model count equals -1, so the next OnUpdate always rebuilds the message list.
            lastModelCount = -1;
        }

        private void OnModelListChanged()
        {
            // Each Message reads its model on every access, so later edits to text or frame show
            // without a rebuild.
            messages = arProjectController.SceneController
                .GetModels()
                .NotNull()
                .Where(model => model.IsInRideMessage)
                .Select(CreateMessage)
                .ToList();
        }

        private void OnFrameChanged(float frame)
        {
            // lastFrame still holds the previous frame here because OnUpdate assigns it after this
            // call. Both ends are inclusive, so a message on the boundary can match two updates in
            // a row; the Id check stops it being shown twice. When several match, the first in
            // list order wins.
            var newMessage = messages.FirstOrDefault(m => m.Frame >= lastFrame && m.Frame <= frame);
            if (newMessage != null)
            {
                if (currentMessage == null || newMessage.Id != currentMessage.Id)
                {
                    Display(newMessage);
                }
            }
        }

        private void Display(Message message)
        {
            // Empty text leaves whatever is on screen unchanged.
            if (string.IsNullOrEmpty(message.Text))
            {
                return;
            }
            
            instructionLabel.text = message.Text;
            container.RemoveFromClassList(HiddenClassName);
            currentMessage = message;
            currentMessageStartTime = Time.time;
        }

        private void Hide()
        {
            container.AddToClassList(HiddenClassName);
            currentMessage = null;
            currentMessageStartTime = 0;
        }

        private Message CreateMessage(ARModelEditor model)
        {
            return new Message(model);
        }

        private class Message
        {
            private readonly ARModelEditor model;

            public Message(ARModelEditor model)
            {
                this.model = model;
            }

            public Guid Id => model.Id;
            public string Text => model.InRideMessage?.Text;
            public float Frame => model.Frame;
            public TimeSpan Duration => model.InRideMessage != null ? model.InRideMessage.Duration : TimeSpan.Zero;
        }
    }
}
