// Stand-in for Android (Mono.Android): views, the window and the layout inflater. Nothing is
// drawn; every view of a window is laid out at the screen's size.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;

namespace Android.Views
{
    public class View
    {
        public const int ScreenWidth = 1080, ScreenHeight = 1920;

        public View(Context context) { Context = context; }

        public Context Context { get; }
        public int Id { get; set; }
        public int Width { get; internal set; } = ScreenWidth;
        public int Height { get; internal set; } = ScreenHeight;
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public ViewGroup Parent { get; internal set; }

        public event EventHandler Click;

        /// <summary>A tap on the view: raises Click as Android does.</summary>
        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        public virtual View FindViewById(int id) => Id == id ? this : null;

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        internal virtual void OnAttached() { }
        internal virtual void OnDetached() { }
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        public IReadOnlyList<View> Children => children;

        public virtual void AddView(View child)
        {
            // Android throws IllegalStateException when the child already has a parent; this stub
            // adds it anyway and leaves it in its old parent's list as well.
            children.Add(child);
            child.Parent = this;
            child.OnAttached();
        }

        public virtual void RemoveAllViews()
        {
            foreach (var child in children.ToList())
            {
                children.Remove(child);
                child.OnDetached();
                child.Parent = null;
            }
        }

        public override View FindViewById(int id) => base.FindViewById(id) ?? children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);

        public class LayoutParams
        {
            public const int MatchParent = -1, WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }
    }

    public class Surface { }

    public enum SurfaceType { Normal = 0, Hardware = 1, Gpu = 2, PushBuffers = 3 }

    public interface ISurfaceHolder
    {
        Surface Surface { get; }
        void AddCallback(ISurfaceHolderCallback callback);
        void SetType(SurfaceType type);
    }

    public interface ISurfaceHolderCallback
    {
        void SurfaceCreated(ISurfaceHolder holder);
        void SurfaceChanged(ISurfaceHolder holder, Format format, int width, int height);
        void SurfaceDestroyed(ISurfaceHolder holder);
    }

    /// <summary>Its surface exists while it is attached; the holder's callbacks say so.</summary>
    public class SurfaceView : View
    {
        readonly SurfaceHolder holder = new SurfaceHolder();

        public SurfaceView(Context context) : base(context) { }

        public ISurfaceHolder Holder => holder;

        internal override void OnAttached()
        {
            Looper.MainLooper.Post(() =>
            {
                holder.Surface = new Surface();
                foreach (var c in holder.Callbacks.ToList()) c.SurfaceCreated(holder);
                foreach (var c in holder.Callbacks.ToList()) c.SurfaceChanged(holder, Format.Rgba8888, Width, Height);
            });
        }

        internal override void OnDetached()
        {
            holder.Surface = null;
            foreach (var c in holder.Callbacks.ToList()) c.SurfaceDestroyed(holder);
        }

        sealed class SurfaceHolder : ISurfaceHolder
        {
            public readonly List<ISurfaceHolderCallback> Callbacks = new List<ISurfaceHolderCallback>();
            public Surface Surface { get; set; }
            public void AddCallback(ISurfaceHolderCallback callback) => Callbacks.Add(callback);
            public void SetType(SurfaceType type) { }
        }
    }

    public enum WindowFeatures { NoTitle = 1 }

    [Flags]
    public enum WindowManagerFlags { Fullscreen = 0x400, KeepScreenOn = 0x80 }

    public class Window
    {
        public WindowManagerFlags Flags { get; private set; }
        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);
    }

    public enum SurfaceOrientation { Rotation0 = 0, Rotation90 = 1, Rotation180 = 2, Rotation270 = 3 }

    /// <summary>A phone held upright.</summary>
    public class Display
    {
        public SurfaceOrientation Rotation => SurfaceOrientation.Rotation0;
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    /// <summary>Builds the views of a layout file: one view per element, with its android:id.</summary>
    static class LayoutInflater
    {
        public static View Inflate(Context context, Assembly owner, XElement element)
        {
            var type = typeof(View).Assembly.GetTypes().FirstOrDefault(t => t.Name == element.Name.LocalName && typeof(View).IsAssignableFrom(t))
                ?? throw new InvalidOperationException("unknown view " + element.Name.LocalName);
            var view = (View)Activator.CreateInstance(type, context);
            var id = (string)element.Attribute(ResourceFiles.AndroidNs + "id");
            if (id != null)
                view.Id = ResourceFiles.IdOf(owner, id);
            if (view is Widget.TextView text)
                text.Text = (string)element.Attribute(ResourceFiles.AndroidNs + "text");
            // layout_width, layout_height and the other layout attributes are never read, so
            // inflated views keep null LayoutParameters, unlike on Android.
            foreach (var child in element.Elements())
                ((ViewGroup)view).AddView(Inflate(context, owner, child));
            return view;
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextView : View
    {
        public TextView(Context context) : base(context) { }
        public string Text { get; set; }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
    }

    public enum LayoutRules { CenterHorizontal = 14, CenterVertical = 15, CenterInParent = 13 }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public List<LayoutRules> Rules { get; } = new List<LayoutRules>();
            public void AddRule(LayoutRules verb) => Rules.Add(verb);
        }
    }
}
