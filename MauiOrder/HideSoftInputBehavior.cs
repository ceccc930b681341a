namespace MauiOrder
{
    // 소프트키보드 정책
    // Entry 포커스 시 페이지의 소프트키보드 정책을 확인한다.
    public class HideSoftInputBehavior : Microsoft.Maui.Controls.Behavior<Microsoft.Maui.Controls.Entry>
    {
        protected override void OnAttachedTo(Microsoft.Maui.Controls.Entry entry)
        {
            base.OnAttachedTo(entry);
            entry.Focused += OnFocused;
        }

        protected override void OnDetachingFrom(Microsoft.Maui.Controls.Entry entry)
        {
            entry.Focused -= OnFocused;
            base.OnDetachingFrom(entry);
        }

        private void OnFocused(object? sender, Microsoft.Maui.Controls.FocusEventArgs e)
        {
            if (sender is not Microsoft.Maui.Controls.Entry entry) return;
            var page = FindParentPage(entry);
            if (page == null) return;
            SoftKeyboardPolicy.ShouldShow(page);
        }

        private static Microsoft.Maui.Controls.Page? FindParentPage(Microsoft.Maui.Controls.Element? el)
        {
            while (el != null)
            {
                if (el is Microsoft.Maui.Controls.Page p) return p;
                el = el.Parent;
            }
            return null;
        }
    }

    public class HideSoftInputPageBehavior : Microsoft.Maui.Controls.Behavior<Microsoft.Maui.Controls.ContentPage>
    {
        private Microsoft.Maui.Controls.ContentPage? _page;

        protected override void OnAttachedTo(Microsoft.Maui.Controls.ContentPage page)
        {
            base.OnAttachedTo(page);
            _page = page;
            page.Appearing += OnAppearing;
        }

        protected override void OnDetachingFrom(Microsoft.Maui.Controls.ContentPage page)
        {
            page.Appearing -= OnAppearing;
            _page = null;
            base.OnDetachingFrom(page);
        }

        private void OnAppearing(object? sender, EventArgs e)
        {
            if (_page == null) return;
            AttachToAllEntries(_page);
        }

        private static void AttachToAllEntries(Microsoft.Maui.Controls.Element root)
        {
            foreach (var child in EnumerateDescendants(root))
            {
                if (child is Microsoft.Maui.Controls.Entry entry)
                {
                    bool alreadyAttached = false;
                    foreach (var b in entry.Behaviors)
                    {
                        if (b is HideSoftInputBehavior) { alreadyAttached = true; break; }
                    }
                    if (!alreadyAttached)
                        entry.Behaviors.Add(new HideSoftInputBehavior());
                }
            }
        }

        private static IEnumerable<Microsoft.Maui.Controls.Element> EnumerateDescendants(
            Microsoft.Maui.Controls.Element root)
        {
            var stack = new Stack<Microsoft.Maui.Controls.Element>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var cur = stack.Pop();
                yield return cur;
                if (cur is Microsoft.Maui.IVisualTreeElement vte)
                {
                    foreach (var ch in vte.GetVisualChildren())
                    {
                        if (ch is Microsoft.Maui.Controls.Element e)
                            stack.Push(e);
                    }
                }
            }
        }
    }
}
