/*
 * Keeps the inn HUD cards and timeline in a fixed layout by reapplying anchors, sizes and
 * positions every LateUpdate, after scripts with default order. Awake finds the room and counter
 * views, and finds the timeline panel and its Now and Window children by name. Any missing pieces
 * are skipped. The counter card stacks below the room card only while the room card is active.
 * ConfigureCounter lays out the counter panel's labels and bar.
 */
using TMPro;
using UnityEngine;
namespace DwarfInn
{
    [DefaultExecutionOrder(1000)]
    public sealed class InnHudCards:MonoBehaviour
    {
        public const float Width=330,Height=86,Margin=24,Gap=12;
        RoomCleanlinessView room;ShopCounterView counter;RectTransform clock,window,timeline;

        void Awake()
        {
            room=GetComponentInChildren<RoomCleanlinessView>(true);
            counter=GetComponentInChildren<ShopCounterView>(true);
            foreach(var rect in GetComponentsInChildren<RectTransform>(true))
            {
                if(rect.name=="Timeline Panel")timeline=rect;
                if(rect.name=="Now"&&rect.parent&&rect.parent.name=="Timeline Panel")clock=rect;
                if(rect.name=="Window"&&rect.parent&&rect.parent.name=="Timeline Panel")window=rect;
            }
        }

        /// <summary>
        /// Leaves 732 units for the side cards and clamps the result to 240..1200. A 1920-wide
        /// canvas gives 1188; an 800-wide one gives 240.
        /// </summary>
        public static float TimelineWidth(float canvasWidth)=>Mathf.Min(1200,Mathf.Max(240,canvasWidth-732));

        void LateUpdate()
        {
            if(clock)clock.anchoredPosition=new(0,-36);
            if(window)
            {
                window.anchorMin=new(0,.5f);
                window.anchorMax=new(1,.5f);
                window.sizeDelta=new(-40,150);
            }
            bool roomCardShown=room&&room.Panel&&room.Panel.gameObject.activeSelf;
            Position(room?room.Panel:null,-Margin);
            // With the room card shown, the counter drops by Height+12 to y = -122. Otherwise it
            // takes the top slot at -24.
            Position(counter?counter.Panel:null,-Margin-(roomCardShown?Height+12:0));
            if(timeline)
            {
                var canvas=transform as RectTransform;
                if(canvas)timeline.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,TimelineWidth(canvas.rect.width));
            }
        }

        static void Position(RectTransform panel,float y)
        {
            if(!panel)return;
            // Pins the panel's top-right corner to the parent's top-right corner, so a negative y
            // counts down from the top edge. The existing x is kept.
            panel.anchorMin=panel.anchorMax=panel.pivot=Vector2.one;
            panel.sizeDelta=new(Width,Height);
            var position=panel.anchoredPosition;position.y=y;
            panel.anchoredPosition=position;
        }

        public static void ConfigureCounter(RectTransform panel)
        {
            if(!panel)return;
            Position(panel,-Margin);
            Label(panel,"Caption",new(Gap,-8),new(96,20),15,false);
            Label(panel,"First Value",new(114,-8),new(204,20),17,true);
            // This layout hides First Name, and First Value shares the top row with the caption.
            var firstName=panel.Find("First Name");if(firstName)firstName.gameObject.SetActive(false);
            Label(panel,"Second Name",new(Gap,-32),new(72,18),14,false);
            Label(panel,"Second Value",new(88,-32),new(230,18),14,true);
            Label(panel,"Note",new(Gap,-52),new(306,18),13,false);
            var bar=panel.Find("Bar Back") as RectTransform;
            if(bar){bar.anchorMin=bar.anchorMax=new(0,1);bar.pivot=new(0,1);bar.anchoredPosition=new(Gap,-76);bar.sizeDelta=new(306,4);}
        }

        static void Label(RectTransform panel,string name,Vector2 position,Vector2 size,float font,bool right)
        {
            var rect=panel.Find(name) as RectTransform;
            var text=rect?rect.GetComponent<TMP_Text>():null;
            if(!text)return;
            rect.anchorMin=rect.anchorMax=rect.pivot=new(0,1);
            rect.anchoredPosition=position;rect.sizeDelta=size;
            // Auto-sizing can shrink text down to 11 but never above the given size. Overlong text
            // ends in an ellipsis instead of wrapping.
            text.fontSize=font;text.enableAutoSizing=true;text.fontSizeMin=11;text.fontSizeMax=font;
            text.textWrappingMode=TextWrappingModes.NoWrap;text.overflowMode=TextOverflowModes.Ellipsis;text.characterSpacing=0;
            text.alignment=right
                ?TextAlignmentOptions.Right
                :TextAlignmentOptions.Left;
        }
    }
}
