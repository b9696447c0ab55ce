/*
 * Shows one reusable text label above the large-map marker nearest the mouse pointer, giving the
 * record's name and its group count. Apply hides the label when the map is not in large mode, the
 * plugin or large map is off, or input is blocked. It also hides it when the pointer is off the
 * map image, no marker is close enough, or the marker's own name is already shown. Dispose
 * destroys the label.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MapTracker
{
    internal sealed class CreatureHoverName:IDisposable
    {
        private TextMeshProUGUI text;
        private void Hide(){if(text!=null&&text.gameObject.activeSelf)text.gameObject.SetActive(false);}
        internal void Apply(IEnumerable<MarkerRecord> records,Minimap map,Plugin host,Func<MarkerRecord,string>name)
        {
            if(map==null||map.m_mode!=Minimap.MapMode.Large||!host.Enabled.Value||!host.LargeMap.Value||host.Window.InputBlocked){Hide();return;}
            // Overlay canvases get a null camera, as RectTransformUtility expects for screen-space
            // overlay.
            Canvas root=map.m_largeRoot.GetComponentInParent<Canvas>()?.rootCanvas;Camera camera=root!=null&&root.renderMode!=RenderMode.ScreenSpaceOverlay?root.worldCamera:null;
            Vector2 mouse=(Vector2)ZInput.pointerPosition;
            if(!RectTransformUtility.RectangleContainsScreenPoint(map.m_mapImageLarge.rectTransform,mouse,camera)){Hide();return;}
            MarkerRecord best=null;float bestDistance=float.MaxValue;
            foreach(var record in records)
            {
                // Skips records with no entry, no active pin element, or group details reported by
                // the tracker.
                if(record.entry==null||record.pin?.m_uiElement==null||!record.pin.m_uiElement.gameObject.activeInHierarchy||host.Tracking.HasGroupDetails(record))continue;
                float distance=Vector2.Distance(mouse,RectTransformUtility.WorldToScreenPoint(camera,record.pin.m_uiElement.transform.position));
                // The hit radius is half the pin's larger side, at least 16, scaled by the canvas:
                // a 40x20 pin at scale 1.5 gives max(16,20)*1.5=30 pixels.
                float limit=Mathf.Max(16f,Mathf.Max(record.pin.m_uiElement.rect.width,record.pin.m_uiElement.rect.height)*.5f)*(root!=null?root.scaleFactor:1f);
                if(distance<=limit&&distance<bestDistance){bestDistance=distance;best=record;}
            }
            if(best==null){Hide();return;}
            if(best.largeNameShown && best.pin.m_NamePinData?.PinNameGameObject?.activeInHierarchy==true){Hide();return;}
            // The label is recreated if the large-map root it was parented to has changed.
            if(text!=null&&text.transform.parent!=map.m_largeRoot.transform){UnityEngine.Object.Destroy(text.gameObject);text=null;}
            if(text==null)
            {
                text=NativeMapText.Create("MapTrackerCreatureHoverName",map.m_largeRoot.transform,map);
                text.fontSize=16f;text.color=Color.white;text.richText=false;text.raycastTarget=false;
                text.alignment=TextAlignmentOptions.Top;text.textWrappingMode=TextWrappingModes.NoWrap;text.overflowMode=TextOverflowModes.Ellipsis;
                text.rectTransform.anchorMin=text.rectTransform.anchorMax=new Vector2(.5f,.5f);text.rectTransform.pivot=new Vector2(.5f,0f);text.rectTransform.sizeDelta=new Vector2(280f,24f);
            }
            // The font size comes from the creature or object name setting; NameTextStyle reports
            // whether it changed the style.
            bool changed=NameTextStyle.Apply(text,best.entry.creature?host.CreatureNameSize.Value:host.ObjectNameSize.Value,true);
            // A grouped record gets a count suffix, e.g. " ×3".
            string value=name(best)+(best.group!=null?" ×"+best.group.Count:"");
            if(text.text!=value){text.text=value;changed=true;}
            // The height is refitted only after a change: width stays 280, height is at least 24
            // or the text height plus 4.
            if(changed)text.rectTransform.sizeDelta=new Vector2(280f,Mathf.Max(24f,text.GetPreferredValues(value).y+4f));
            // Places the label 5 units above the pin's top edge, scaled by the canvas.
            var parent=map.m_largeRoot.transform as RectTransform;Vector2 screen=RectTransformUtility.WorldToScreenPoint(camera,best.pin.m_uiElement.transform.position);screen.y+=(best.pin.m_uiElement.rect.height*.5f+5f)*(root!=null?root.scaleFactor:1f);
            // The position is taken relative to the parent's centre because the label is anchored
            // at the centre.
            Vector2 local; if(RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,screen,camera,out local)) text.rectTransform.anchoredPosition=local-parent.rect.center;
            if(!text.gameObject.activeSelf)text.gameObject.SetActive(true);
        }
        public void Dispose(){if(text!=null)UnityEngine.Object.Destroy(text.gameObject);text=null;}
    }
}
