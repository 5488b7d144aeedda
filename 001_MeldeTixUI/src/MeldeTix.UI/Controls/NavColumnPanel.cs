/*
 * Two Avalonia layout panels. SettingsPageHost stacks every child at the same origin and shows
 * only the selected SettingsPage, or NoResults when nothing is selected. Its width follows the
 * widest child it has ever measured, and its height follows the visible child. NavColumnPanel
 * splits its height between its first child (the list) and its visible second child (the foot). It
 * has three measure modes, and arrange reuses the heights stored during measure.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Settings page host: stack pages, show only the selected one.
/// </summary>
internal sealed partial class SettingsPageHost : Panel
{
    public SettingsPage? Selected
    {
        get => _selected;
        set
        {
            // Unselected pages stay in Children and are only made transparent, unhittable and
            // disabled. A null value therefore hides every page and shows NoResults.
            _selected = value;
            foreach (var child in Children.OfType<SettingsPage>())
            {
                bool visible = ReferenceEquals(child, value);
                child.Opacity = visible ? 1.0 : 0.0;
                child.IsHitTestVisible = visible;
                child.IsEnabled = visible; // 避免不可见页的可聚焦控件抢 tab 焦点
            }
            if (NoResults != null) NoResults.IsVisible = value == null;
            InvalidateMeasure();
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double w = 0, h = 0;
        foreach (Control child in Children)
        {
            child.Measure(availableSize);
            w = Math.Max(w, child.DesiredSize.Width);
            // TallestPage only ever grows. It records the tallest page that is not FillsHeight
            // across all measure passes.
            if (child is SettingsPage page && !page.FillsHeight)
                TallestPage = Math.Max(TallestPage, page.DesiredSize.Height);
            // Width comes from every child, but height comes only from the visible child, so
            // switching pages changes height without changing width.
            if (ReferenceEquals(child, _selected) || (ReferenceEquals(child, NoResults) && _selected == null))
                h = Math.Max(h, child.DesiredSize.Height);
        }
        _widest = Math.Max(_widest, w);
        // 宽：生涯最宽 ∩ 可用。窄窗口不撑开 → NavColumnPanel 才能开启纵向内滚。
        return new Size(double.IsInfinity(availableSize.Width) ? _widest : Math.Min(_widest, availableSize.Width), h);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (Control child in Children)
        {
            bool visible = ReferenceEquals(child, _selected)
                           || (ReferenceEquals(child, NoResults) && _selected == null);
            // Hidden children get an empty rect, and the visible child's height may exceed
            // finalSize.
            child.Arrange(visible ? new Rect(0, 0, finalSize.Width, Math.Max(finalSize.Height, child.DesiredSize.Height)) : default);
        }
        return finalSize;
    }
}

/// <summary>浏览列：搜索 + 分组列表之上钉分享，不滚出视野；列表纵向内滚。</summary>
internal sealed partial class NavColumnPanel : Panel
{
    public bool Fill
    {
        get => _fill;
        set { _fill = value; InvalidateMeasure(); }
    }

    private Control? List => Children.Count > 0 ? Children[0] : null;
    /// <summary>
    /// When the second child is hidden, Foot is null and the list takes the whole height.
    /// </summary>
    private Control? Foot => Children.Count > 1 && Children[1].IsVisible ? Children[1] : null;

    protected override Size MeasureOverride(Size availableSize)
    {
        double avail = availableSize.Height;
        if (double.IsInfinity(avail))
        {
            List?.Measure(availableSize);
            Foot?.Measure(availableSize);
            _listHeight = List?.DesiredSize.Height ?? 0;
            _footHeight = Foot?.DesiredSize.Height ?? 0;
        }
        else if (_fill && Foot != null)
        {
            // 侧栏钉分享：列表按固定份额占高，复制卡占满余下高度
            List?.Measure(new Size(availableSize.Width, avail * ListShareWhenFilling));
            _listHeight = List?.DesiredSize.Height ?? 0;
            _footHeight = Math.Max(0, avail - _listHeight);
            Foot.Measure(new Size(availableSize.Width, _footHeight));
        }
        else
        {
            // 过滤尾巴、命中态：复制紧贴末项之下；列表高度内滚（顶部搜索钉顶）
            Foot?.Measure(new Size(availableSize.Width, avail));
            // The foot is measured first and capped at the available height. For example, a
            // 150-high foot leaves 450 of 600 for the list.
            _footHeight = Math.Min(Foot?.DesiredSize.Height ?? 0, avail);
            _listHeight = Math.Max(0, avail - _footHeight);
            List?.Measure(new Size(availableSize.Width, _listHeight));
        }
        double w = Math.Max(List?.DesiredSize.Width ?? 0, Foot?.DesiredSize.Width ?? 0);
        double h = (List?.DesiredSize.Height ?? 0) + (Foot?.DesiredSize.Height ?? 0);
        return new Size(w, double.IsInfinity(avail) ? h : Math.Min(h, avail));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double listH, footH;
        // Fill mode gives the list priority for height; otherwise the foot keeps its height and
        // the list gets the rest.
        if (_fill && Foot != null)
        {
            listH = Math.Min(_listHeight, finalSize.Height);
            footH = Math.Max(0, finalSize.Height - listH);
        }
        else
        {
            footH = Math.Min(_footHeight, finalSize.Height);
            listH = Math.Max(0, finalSize.Height - footH);
        }
        List?.Arrange(new Rect(0, 0, finalSize.Width, listH));
        Foot?.Arrange(new Rect(0, listH, finalSize.Width, footH));
        return finalSize;
    }
}
