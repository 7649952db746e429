/*
 * The window's opening: Prepare covers the content with the server logo on the dark start-up
 * colour and hides the hero panel and scene; Start fades the cover out and the two panels in.
 * Dispose removes the cover and shows everything at once, so a failed or closed intro never
 * leaves the window hidden.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TelraRix
{
    public sealed class StartupIntro : IDisposable
    {
        private readonly Grid root;
        private readonly FrameworkElement hero, scene;
        private readonly Grid cover;
        private bool disposed;

        public StartupIntro(Grid root, FrameworkElement hero, FrameworkElement scene, ImageSource logo)
        {
            if (root == null) throw new ArgumentNullException("root");
            this.root = root; this.hero = hero; this.scene = scene;
            // The same colour as StartupSurface paints before the first frame.
            cover = new Grid { Background = new SolidColorBrush(Color.FromRgb(11, 20, 27)), IsHitTestVisible = false };
            if (logo != null) cover.Children.Add(new Image { Source = logo, Stretch = Stretch.Uniform, MaxWidth = 360, MaxHeight = 180, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetRowSpan(cover, Math.Max(1, root.RowDefinitions.Count));
            Grid.SetColumnSpan(cover, Math.Max(1, root.ColumnDefinitions.Count));
        }

        public void Prepare()
        {
            if (disposed || root.Children.Contains(cover)) return;
            root.Children.Add(cover);
            if (hero != null) hero.Opacity = 0;
            if (scene != null) scene.Opacity = 0;
        }

        public void Start()
        {
            if (disposed) return;
            Prepare();
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(900)) { BeginTime = TimeSpan.FromMilliseconds(600) };
            fadeOut.Completed += delegate { Dispose(); };
            cover.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            if (scene != null) scene.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(1200)) { BeginTime = TimeSpan.FromMilliseconds(600) });
            if (hero != null) hero.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(900)) { BeginTime = TimeSpan.FromMilliseconds(1000) });
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            cover.BeginAnimation(UIElement.OpacityProperty, null);
            root.Children.Remove(cover);
            foreach (FrameworkElement element in new[] { hero, scene })
                if (element != null) { element.BeginAnimation(UIElement.OpacityProperty, null); element.Opacity = 1; }
        }
    }
}
