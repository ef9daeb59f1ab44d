/*
 * Tests UiFactory and UiKit helpers: modal ownership, the per-frame Escape flag, anchor placement,
 * input focus, toast timing and the appear animation. Canvas() resets the engine and ensures an
 * event system before creating the canvas. Each test therefore starts with no leftover UI, and
 * input can reach fields and buttons. Time-based checks advance the engine with Engine.Step at
 * 1/60 s a frame.
 */
using RalteVio.Client;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace RalteVio.Tests.Client
{
    /// <summary>The rules of the client's UI core: the modal set, the once-a-frame Escape, placement, typing, toasts, appearing.</summary>
    [Collection("Engine")]
    public class UiCoreTests
    {
        const float Frame = 1f / 60f;

        static Transform Canvas()
        {
            Engine.Reset();
            UiFactory.EnsureEventSystem();
            return UiFactory.CreateCanvas("TestUI", 10).transform;
        }

        [Fact]
        public void Modal_OpenWhileAnyOwnerHoldsIt_EscapeCountsForOneFrame()
        {
            Engine.Reset();
            // An owner can be a plain object or a GameObject, and a destroyed GameObject owner is
            // released.
            var dialog = new object();
            var window = new GameObject("Window");
            // The dialog sets the flag twice and clears it once. The false after the window is
            // destroyed shows that holding is per owner and not counted.
            UiFactory.SetModal(dialog, true);
            UiFactory.SetModal(window, true);
            UiFactory.SetModal(dialog, true);
            UiFactory.SetModal(dialog, false);
            Assert.True(UiFactory.ModalOpen);                  // the window still holds it
            Object.DestroyImmediate(window);
            Assert.False(UiFactory.ModalOpen);                 // a destroyed owner lets go

            // Consuming Escape lasts only for the current frame: the flag is clear after a step,
            // is set by ConsumeEscape, and clears again on the next step.
            Engine.Step(Frame);
            Assert.False(UiFactory.EscapeConsumed);
            UiFactory.ConsumeEscape();
            Assert.True(UiFactory.EscapeConsumed);
            Engine.Step(Frame);
            Assert.False(UiFactory.EscapeConsumed);            // the next frame's Esc is free again
        }

        [Fact]
        public void Place_PivotIsTheAnchor_AndNamesAreKept()
        {
            var canvas = Canvas();
            var rect = UiFactory.CreateRect("Panel_1", canvas);
            // Anchor and pivot are both top-left (0, 1), so the offset (16, -16) puts the top-left
            // corner 16 px right of and below the screen's. The 1064 shows the screen is 1080 px
            // tall, and the opposite corner is (16 + 200, 1064 - 50) = (216, 1014).
            UiFactory.Place(rect, new Vector2(0f, 1f), new Vector2(16f, -16f), new Vector2(200f, 50f));
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Assert.Equal(new Vector3(16f, 1064f, 0f), corners[1]);       // its top-left corner 16 px in from the screen's
            Assert.Equal(new Vector3(216f, 1014f, 0f), corners[3]);
            // Looking the rect up by its given name shows it keeps that name and the requested
            // parent.
            Assert.Equal(rect, canvas.Find("Panel_1"));
            var button = UiFactory.CreateButton("Ok", canvas, "Готово", null);
            // The button's target graphic is an Image, and its caption goes into a child Text.
            Assert.IsType<Image>(button.targetGraphic);
            Assert.Equal("Готово", button.GetComponentInChildren<Text>().text);
        }

        [Fact]
        public void IsTyping_WhileAnInputFieldHoldsTheKeyboard()
        {
            var canvas = Canvas();
            var input = UiFactory.CreateInput("Name", canvas, "Имя", "");
            string ended = null;
            input.onEndEdit.AddListener(t => ended = t);
            Engine.Step(Frame);
            Assert.False(UiFactory.IsTyping());
            // Focus and typing take a frame to register, so IsTyping is checked after a step.
            // Enter ends the edit, drops focus and passes the typed text to onEndEdit.
            input.ActivateInputField();
            Keyboard.current.Type("Аня");
            Engine.Step(Frame);
            Assert.True(UiFactory.IsTyping());
            Keyboard.current.Press(Key.Enter);
            Engine.Step(Frame);
            Assert.False(UiFactory.IsTyping());
            Assert.Equal("Аня", ended);
        }

        [Fact]
        public void Toast_ShowsForItsSeconds_LatestMessageWins()
        {
            var canvas = Canvas();
            var toast = new GameObject("Toast").AddComponent<Toast>();
            toast.Build(canvas);
            var panel = canvas.Find("Toast").gameObject;
            var text = panel.GetComponentInChildren<Text>(true);
            // An empty message leaves the panel hidden.
            toast.Show("");
            Assert.False(panel.activeSelf);                    // nothing to say, nothing shown
            toast.Show("Первое", 10f);
            toast.Show("Второе");                               // the default 3 s replace the 10 s
            Assert.True(panel.activeSelf);
            Assert.Equal("Второе", text.text);
            // The latest Show restarts the timer with its own duration. At 2.9 s the 3 s toast is
            // still up, and at 3.1 s it is gone, long before the earlier 10 s would end.
            Engine.StepSeconds(2.9f, Frame);
            Assert.True(panel.activeSelf);
            Engine.StepSeconds(0.2f, Frame);
            Assert.False(panel.activeSelf);
        }

        [Fact]
        public void Appear_SlidesInToItsPlace_RebaseAndFinishMoveTheRest()
        {
            var canvas = Canvas();
            var rect = UiFactory.CreateRect("Card", canvas);
            // The appear is attached before Place runs, yet it targets the placed position. Its
            // start is (100, 0) + (0, 40), with alpha 0 during the delay.
            var appear = UiKit.Appear(rect.gameObject, 0.2f, new Vector2(0f, 40f), 0.9f, 0.5f);
            UiFactory.Place(rect, new Vector2(0.5f, 0.5f), new Vector2(100f, 0f), new Vector2(50f, 50f));   // placed after it was added
            Engine.Step(Frame);
            Assert.Equal(new Vector2(100f, 40f), rect.anchoredPosition);          // waits out its delay at the offset
            Assert.Equal(0f, rect.GetComponent<CanvasGroup>().alpha);
            // After 0.8 s more the slide, scale and fade have all ended at the placed position.
            Engine.StepSeconds(0.8f, Frame);
            Assert.Equal(new Vector2(100f, 0f), rect.anchoredPosition);
            Assert.Equal(Vector3.one, rect.localScale);
            // Rebase on a finished appear moves the rect straight to the new base. After Play,
            // Finish jumps to the end with the rebased position and full alpha.
            appear.Rebase(new Vector2(100f, -98f));
            Assert.Equal(new Vector2(100f, -98f), rect.anchoredPosition);          // finished: moves at once
            appear.Play();
            Engine.Step(Frame);
            appear.Finish();
            Assert.Equal(new Vector2(100f, -98f), rect.anchoredPosition);
            Assert.Equal(1f, rect.GetComponent<CanvasGroup>().alpha);
        }
    }
}
