// Stand-in for the Unity engine (UnityEngine, UnityEngine.Events, UnityEngine.EventSystems, UnityEngine.UI, TMPro): the engine's plain work for the members the mod, ValheimCore and the example call. UI positions are flat: a transform's position is its parent's plus its local one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
namespace UnityEngine {
public class Object {
    internal static readonly List<GameObject> s_gameObjects=new();
    internal bool m_destroyed; public virtual string name{get;set;}
    public static implicit operator bool(Object o)=>!ReferenceEquals(o,null)&&!o.m_destroyed;
    public static void DontDestroyOnLoad(Object target){}
    /// <summary>
    /// Only GameObject originals work here, and instantiateInWorldSpace is ignored. Unity also
    /// accepts a component, cloning its object and returning the copy's component.
    /// </summary>
    public static T Instantiate<T>(T original,Transform parent=null,bool instantiateInWorldSpace=false) where T:Object=>(T)(Object)(original as GameObject).Clone(parent);
    public static T[] FindObjectsOfType<T>()=>s_gameObjects.Where(g=>g.activeInHierarchy).SelectMany(g=>g.m_components.OfType<T>()).ToArray();
    /// <summary>
    /// Destruction happens at once here; Unity delays it until after the current frame's updates.
    /// </summary>
    public static void Destroy(Object obj){ if(!obj)return; obj.m_destroyed=true;
        if(obj is GameObject go){ foreach(var child in go.transform.m_children.ToArray())Destroy(child.gameObject); foreach(var c in go.m_components.ToArray())Destroy(c); go.transform.m_parent?.m_children.Remove(go.transform); s_gameObjects.Remove(go); }
        else if(obj is Component c){ if(c is MonoBehaviour b&&b.m_awoken)b.Call("OnDestroy"); if(!(c is Transform))c.gameObject.m_components.Remove(c); } }
}
public class ScriptableObject : Object {}
public class Sprite : Object {}
public class Material : Object { readonly Dictionary<string,Color> colors=new(); public Material(){} public Material(Material source){name=source.name;colors=new Dictionary<string,Color>(source.colors);}
    public Color color{get=>colors["_Color"];set=>colors["_Color"]=value;} public bool HasProperty(string name)=>colors.ContainsKey(name); }
public sealed class GameObject : Object {
    internal readonly List<Component> m_components=new(); bool m_active=true;
    public GameObject(string name,params Type[] components){ this.name=name; Attach(components.Contains(typeof(RectTransform))?new RectTransform():new Transform()); s_gameObjects.Add(this); foreach(var type in components)if(!typeof(Transform).IsAssignableFrom(type))AddComponent(type); }
    public Transform transform=>(Transform)m_components[0];
    public bool activeSelf=>m_active; public bool activeInHierarchy=>m_active&&(!transform.m_parent||transform.m_parent.gameObject.activeInHierarchy);
    public void SetActive(bool value){ bool was=activeInHierarchy; m_active=value; if(!was&&activeInHierarchy)Wake(); }
    void Wake(){ foreach(var c in m_components.ToArray())(c as MonoBehaviour)?.Wake(); foreach(var child in transform.m_children.ToArray())if(child.gameObject.activeSelf)child.gameObject.Wake(); }
    void Attach(Component c){c.gameObject=this;m_components.Add(c);}
    public Component AddComponent(Type type){ var c=(Component)Activator.CreateInstance(type,true); Attach(c); if(activeInHierarchy)(c as MonoBehaviour)?.Wake(); return c; }
    public T AddComponent<T>() where T:Component=>(T)AddComponent(typeof(T));
    public T GetComponent<T>()=>m_components.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>(bool includeInactive=false)=>GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive=false)=>(includeInactive||activeInHierarchy?m_components.OfType<T>():new T[0]).Concat(transform.m_children.SelectMany(c=>c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    /// <summary>
    /// The copy keeps the original's name, while Unity adds a (Clone) suffix.
    /// </summary>
    internal GameObject Clone(Transform parent){ var copy=new GameObject(name){m_active=false}; copy.m_components.Clear(); foreach(var c in m_components)copy.Attach(c.Copy()); foreach(var child in transform.m_children)child.gameObject.Clone(copy.transform); copy.transform.SetParent(parent,false); copy.SetActive(m_active); return copy; }
}
public class Component : Object {
    public GameObject gameObject{get;internal set;} public Transform transform=>gameObject.transform;
    public override string name{get=>gameObject.name;set=>gameObject.name=value;}
    /// <summary>
    /// MemberwiseClone is shallow, so copies share lists and objects with the original. Unity's
    /// Instantiate copies serialized fields and points references inside the cloned hierarchy at
    /// the clones.
    /// </summary>
    internal virtual Component Copy()=>(Component)MemberwiseClone();
    public T GetComponent<T>()=>gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive=false)=>gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive=false)=>gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(){ for(var t=transform;t;t=t.m_parent){var c=t.GetComponent<T>();if(c!=null)return c;} return default; }
}
public class MonoBehaviour : Component {
    internal bool m_awoken;
    internal override Component Copy(){var c=(MonoBehaviour)base.Copy();c.m_awoken=false;return c;}
    /// <summary>
    /// Only Awake runs on activation; Unity also calls OnEnable, then Start before the first
    /// Update.
    /// </summary>
    internal void Wake(){ if(m_awoken)return; m_awoken=true; Call("Awake"); }
    internal void Call(string method){ for(var t=GetType();t!=null;t=t.BaseType){var m=t.GetMethod(method,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);if(m!=null){m.Invoke(this,null);return;}} }
}
public class Transform : Component {
    internal Transform m_parent; internal List<Transform> m_children=new();
    public Vector3 localPosition, localScale=Vector3.one;
    public Transform parent=>m_parent;
    public Vector3 position{get=>(m_parent?m_parent.position:default)+localPosition;set=>localPosition=value-(m_parent?m_parent.position:default);}
    internal override Component Copy(){var c=(Transform)base.Copy();c.m_parent=null;c.m_children=new List<Transform>();return c;}
    public void SetParent(Transform parent,bool worldPositionStays=true){ var world=position; m_parent?.m_children.Remove(this); m_parent=parent; parent?.m_children.Add(this); if(worldPositionStays)position=world; }
    /// <summary>
    /// Only direct children match, by exact name; Unity's Find also accepts slash-separated paths.
    /// </summary>
    public Transform Find(string n)=>m_children.FirstOrDefault(c=>c.name==n);
}
public sealed class RectTransform : Transform {
    public enum Axis{Horizontal,Vertical}
    public Vector2 anchorMin=new(.5f,.5f), anchorMax=new(.5f,.5f), pivot=new(.5f,.5f), sizeDelta=new(100,100);
    /// <summary>
    /// Anchors and pivot are ignored, so anchoredPosition is just the local position; Unity
    /// measures it from the anchor reference point.
    /// </summary>
    public Vector2 anchoredPosition{get=>localPosition;set=>localPosition=new Vector3(value.x,value.y,localPosition.z);}
    public void SetSizeWithCurrentAnchors(Axis axis,float size){if(axis==Axis.Horizontal)sizeDelta.x=size;else sizeDelta.y=size;}
    public void GetWorldCorners(Vector3[] corners){ var p=position; float x0=p.x-pivot.x*sizeDelta.x, y0=p.y-pivot.y*sizeDelta.y, x1=x0+sizeDelta.x, y1=y0+sizeDelta.y; corners[0]=new Vector3(x0,y0);corners[1]=new Vector3(x0,y1);corners[2]=new Vector3(x1,y1);corners[3]=new Vector3(x1,y0); }
}
public static class RectTransformUtility { public static bool RectangleContainsScreenPoint(RectTransform rect,Vector2 screenPoint,Camera cam){var c=new Vector3[4];rect.GetWorldCorners(c);return screenPoint.x>=c[0].x&&screenPoint.x<=c[2].x&&screenPoint.y>=c[0].y&&screenPoint.y<=c[2].y;} }
public class Renderer : Component { Material[] m_materials=new Material[0]; public Material[] materials{get=>m_materials.Select(m=>new Material(m)).ToArray();set=>m_materials=value;} }
public class Camera : Component {}
public enum RenderMode{ScreenSpaceOverlay,ScreenSpaceCamera,WorldSpace}
public sealed class Canvas : MonoBehaviour { public float scaleFactor=1; public RenderMode renderMode; public Camera worldCamera; public static void ForceUpdateCanvases(){} }
// The host's player loop sets these each frame.
public static class Input { public static Vector2 mouseScrollDelta; public static Vector3 mousePosition; }
/// <summary>
/// Settable so the host can advance it; in Unity it is read-only and moved by the engine.
/// </summary>
public static class Time { public static float unscaledTime; }
public struct Vector2 { public float x,y; public Vector2(float x,float y){this.x=x;this.y=y;}
    public static Vector2 operator+(Vector2 a,Vector2 b)=>new(a.x+b.x,a.y+b.y); public static Vector2 operator/(Vector2 a,float d)=>new(a.x/d,a.y/d);
    public static implicit operator Vector3(Vector2 v)=>new(v.x,v.y); public static implicit operator Vector2(Vector3 v)=>new(v.x,v.y); public override string ToString()=>$"({x:F1}, {y:F1})"; }
public struct Vector3 { public float x,y,z; public Vector3(float x,float y,float z=0){this.x=x;this.y=y;this.z=z;} public static Vector3 one=>new(1,1,1);
    public static Vector3 operator+(Vector3 a,Vector3 b)=>new(a.x+b.x,a.y+b.y,a.z+b.z); public static Vector3 operator-(Vector3 a,Vector3 b)=>new(a.x-b.x,a.y-b.y,a.z-b.z);
    public static float Distance(Vector3 a,Vector3 b){var d=a-b;return (float)Math.Sqrt(d.x*d.x+d.y*d.y+d.z*d.z);} }
public struct Color { public float r,g,b,a; public Color(float r,float g,float b,float a=1){this.r=r;this.g=g;this.b=b;this.a=a;}
    public static Color Lerp(Color a,Color b,float t){t=Mathf.Clamp01(t);return new(a.r+(b.r-a.r)*t,a.g+(b.g-a.g)*t,a.b+(b.b-a.b)*t,a.a+(b.a-a.a)*t);} }
public static class Mathf { public static float Min(float a,float b)=>Math.Min(a,b); public static float Max(float a,float b)=>Math.Max(a,b); public static int Max(int a,int b)=>Math.Max(a,b);
    /// <summary>
    /// Uses a fixed 1e-5 tolerance, while Unity's tolerance scales with the larger magnitude and
    /// has a tiny floor.
    /// </summary>
    public static int Clamp(int v,int min,int max)=>Math.Min(max,Math.Max(min,v)); public static float Clamp01(float v)=>Math.Min(1f,Math.Max(0f,v)); public static bool Approximately(float a,float b)=>Math.Abs(a-b)<1e-5f; }
}
namespace UnityEngine.Events {
public delegate void UnityAction(); public delegate void UnityAction<T0>(T0 arg0);
public class UnityEvent { readonly List<UnityAction> calls=new(); public void AddListener(UnityAction call)=>calls.Add(call); public void Invoke(){foreach(var c in calls.ToArray())c();} }
public class UnityEvent<T0> { readonly List<UnityAction<T0>> calls=new(); public void AddListener(UnityAction<T0> call)=>calls.Add(call); public void RemoveListener(UnityAction<T0> call)=>calls.Remove(call); public void Invoke(T0 arg0){foreach(var c in calls.ToArray())c(arg0);} }
}
namespace UnityEngine.EventSystems {
public class PointerEventData { public enum InputButton{Left,Right,Middle} public InputButton button; public Vector2 delta; }
public interface IBeginDragHandler{void OnBeginDrag(PointerEventData eventData);} public interface IDragHandler{void OnDrag(PointerEventData eventData);} public interface IEndDragHandler{void OnEndDrag(PointerEventData eventData);}
}
namespace UnityEngine.UI {
public class Image : MonoBehaviour { public Color color; public Sprite sprite; }
public class Button : MonoBehaviour { public UnityEvent onClick=new(); }
public class Scrollbar : MonoBehaviour { float m_value; public UnityEvent<float> onValueChanged=new(); public float value{get=>m_value;set{value=Mathf.Clamp01(value);if(m_value==value)return;m_value=value;onValueChanged.Invoke(value);}} }
}
namespace TMPro {
public class TMP_Text : UnityEngine.MonoBehaviour { public string text=""; }
public class TMP_InputField : UnityEngine.MonoBehaviour { string m_text=""; public UnityEvent<string> onValueChanged=new(); public bool isFocused{get;private set;}
    public string text{get=>m_text;set{value??="";if(m_text==value)return;m_text=value;onValueChanged.Invoke(value);}}
    public void ActivateInputField()=>isFocused=true; public void DeactivateInputField()=>isFocused=false; }
}
