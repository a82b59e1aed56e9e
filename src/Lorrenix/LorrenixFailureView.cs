/*
 * Builds a hidden full-screen result overlay in Start, and Update polls
 * LorrenixSessionState.Current every frame to show it only while the run's failed flag is set and
 * no transition is in progress. While the overlay is shown, it holds a pointer cursor lease, gives
 * keyboard focus to the restart button and rewrites the message from the run's result. Restart
 * reloads the gameplay scene through SceneFlow and is only enabled on the server. The other button
 * leaves through GameSession. A single pending flag stops either action from starting while the
 * other is still being awaited.
 */
using Creator;
using Player;
using Session;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Lorrenix
{
    public sealed class LorrenixFailureView : MonoBehaviour
    {
        /// <summary>
        /// pending is set around the await in Restart and in Leave and cleared in finally, even if
        /// the await throws, so both buttons share one in-flight guard.
        /// </summary>
        GameObject panel; TMP_Text message; Button restart; bool pending;
        /// <summary>
        /// Requested when the panel appears and disposed when it hides or this component is
        /// destroyed, so at most one lease is held at a time.
        /// </summary>
        CursorController.Lease cursor;

        void Start()
        {
            // The overlay canvas uses sorting order 90, so it draws above overlay canvases with a
            // lower order. It is parented with worldPositionStays false so it keeps its own
            // layout.
            panel=new GameObject("Blackbeard's Tribute result",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster)); panel.transform.SetParent(transform,false);
            var canvas=panel.GetComponent<Canvas>(); canvas.renderMode=RenderMode.ScreenSpaceOverlay; canvas.sortingOrder=90;
            // Positions and sizes below are in 1920x1080 reference pixels, so the 280x70 buttons
            // keep their proportions at any screen size.
            var scaler=panel.GetComponent<CanvasScaler>(); scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution=new Vector2(1920,1080);
            var background=new GameObject("Background",typeof(RectTransform),typeof(Image)); background.transform.SetParent(panel.transform,false); var rect=background.GetComponent<RectTransform>(); rect.anchorMin=Vector2.zero; rect.anchorMax=Vector2.one; rect.offsetMin=rect.offsetMax=Vector2.zero; background.GetComponent<Image>().color=new Color(.025f,.045f,.06f,.96f);
            // The message is centred 90 reference pixels above the middle and starts empty; Update
            // fills it in.
            message=Label("Result",new Vector2(0,90),new Vector2(1000,220));
            // Forget starts the UniTaskVoid without awaiting it, so the click handler returns at
            // once.
            restart=MakeButton("Restart run",new Vector2(-150,-110),()=>Restart().Forget());
            MakeButton("Return to menu",new Vector2(150,-110),()=>Leave().Forget());
            // The panel starts inactive, and Update's activeSelf comparison then switches it on
            // the first frame the run has failed.
            panel.SetActive(false);
        }

        /// <summary>
        /// If a LorrenixPresentation with a font asset sits on this same GameObject, its font is
        /// used; otherwise the label keeps the TextMeshPro default.
        /// </summary>
        TMP_Text Label(string name,Vector2 position,Vector2 size)
        {
            var child=new GameObject(name,typeof(RectTransform),typeof(TextMeshProUGUI)); child.transform.SetParent(panel.transform,false);
            var rect=child.GetComponent<RectTransform>(); rect.pivot=new Vector2(.5f,.5f); rect.anchorMin=rect.anchorMax=new Vector2(.5f,.5f); rect.anchoredPosition=position; rect.sizeDelta=size;
            var text=child.GetComponent<TextMeshProUGUI>(); var presentation=GetComponent<LorrenixPresentation>(); if(presentation && presentation.fontAsset) text.font=presentation.fontAsset;
            text.alignment=TextAlignmentOptions.Center; text.fontSize=30; text.color=new Color(1,.94f,.79f); return text;
        }

        Button MakeButton(string name,Vector2 position,UnityEngine.Events.UnityAction action)
        {
            // The label is first created on the panel and then moved under the button below. As a
            // child, it renders after the button Image and moves with it.
            var label=Label(name,position,new Vector2(280,70)); label.text=name;
            var child=new GameObject(name+" button",typeof(RectTransform),typeof(Image),typeof(Button)); child.transform.SetParent(panel.transform,false);
            var rect=child.GetComponent<RectTransform>(); rect.anchorMin=rect.anchorMax=new Vector2(.5f,.5f); rect.anchoredPosition=position; rect.sizeDelta=new Vector2(280,70);
            child.GetComponent<Image>().color=new Color(.16f,.25f,.27f);
            // After reparenting, anchoredPosition is reset to zero so the text sits at the
            // button's centre instead of keeping the panel offset.
            label.transform.SetParent(child.transform,false); label.rectTransform.anchoredPosition=Vector2.zero;
            var button=child.GetComponent<Button>(); button.targetGraphic=child.GetComponent<Image>(); button.onClick.AddListener(action); return button;
        }

        void Update()
        {
            var state=LorrenixSessionState.Current;
            // A transition hides the panel even while failed is still true, because
            // IsTransitioning forces failed to false.
            bool failed=state && state.Run && state.Run.failed.value && !state.IsTransitioning;
            if(!panel) return;
            // Activation only runs when visibility changes, so the cursor is requested and focus
            // is set once per showing, not every frame.
            if(panel.activeSelf!=failed)
            {
                panel.SetActive(failed);
                if(failed)
                {
                    cursor=CursorController.RequestPointer(this);
                    if(UnityEngine.EventSystems.EventSystem.current) UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(restart.gameObject);
                }
                else { cursor?.Dispose(); cursor=null; }
            }
            if(!failed) return;
            // Rebuilt every frame while shown, so a change to result.value appears without extra
            // wiring.
            message.text="BLACKBEARD'S TRIBUTE\n"+state.Run.result.value+"\nThe run has failed.";
            // Clients always see restart disabled. On the server it stays disabled while an action
            // is awaiting.
            restart.interactable=state.isServer && !pending;
        }

        async Cysharp.Threading.Tasks.UniTaskVoid Restart()
        {
            var state=LorrenixSessionState.Current; var flow=FindFirstObjectByType<SceneFlow>();
            // The preconditions are checked again on click, because the state may have changed
            // since Update last enabled the button. The scene to reload is the one holding the
            // session state object.
            if(pending || !state || !state.isServer || !state.Run || !state.Run.failed.value || !flow) return;
            pending=true; try { await flow.ReloadGameplayAsync(state.gameObject.scene.name); } finally { pending=false; }
        }
        async Cysharp.Threading.Tasks.UniTaskVoid Leave()
        {
            // Unlike Restart, Leave has no server check, so any peer can use it whenever a
            // GameSession exists.
            var session=FindFirstObjectByType<GameSession>(); if(pending || !session) return;
            pending=true; try { await session.LeaveAsync(); } finally { pending=false; }
        }
        /// <summary>
        /// Releases the lease if the view is destroyed while the panel is still shown.
        /// </summary>
        void OnDestroy() => cursor?.Dispose();
    }
}
