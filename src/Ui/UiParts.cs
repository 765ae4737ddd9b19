/*
 * Provides three building blocks for pages: a number tile, a ruled text table and an abstract page
 * base. Stat shows a dash until Set fills in a value and an optional subline. Table keeps its
 * column specs and on each SetRows clears and rebuilds every row and cell from plain string
 * arrays. It uses Kit's static brushes, so its colours follow theme switches.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static Cinder.Ui.Kit;

namespace Cinder.Ui;

/// <summary>A tile with a number in it.</summary>
public sealed class Stat : StackPanel
{
    private readonly TextBlock _value, _sub;

    public Stat(string label, double size = 24)
    {
        Children.Add(T(label, 12, Dim));
        // The dash stays as a placeholder until Set is called.
        Children.Add(_value = T("–", size, bold: true));
        Children.Add(_sub = T("", 12, Dim, wrap: true));
        // The subline stays hidden until Set supplies non-empty text.
        _sub.Visibility = Visibility.Collapsed;
    }

    public void Set(string value, string? sub = null, System.Windows.Media.Brush? color = null)
    {
        _value.Text = value;
        // Passing no colour resets the value to the theme foreground instead of keeping a previous
        // colour.
        _value.Foreground = color ?? Fg;
        _sub.Text = sub ?? "";
        _sub.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>A ruled table — a one-pixel line under the header, nothing around it.</summary>
public sealed class Table : Grid
{
    /// <summary>
    /// Per column: header text, star weight and whether cells align right.
    /// </summary>
    private readonly (string Header, double Width, bool Right)[] _cols;

    public Table(params (string Header, double Width, bool Right)[] cols)
    {
        _cols = cols;
        // Widths are relative, e.g. weights 2, 1, 1 give half, a quarter and a quarter.
        foreach (var c in cols) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Width, GridUnitType.Star) });
        // Renders the empty note straight away, so a new table is never blank.
        SetRows(Array.Empty<string[]>());
    }

    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, System.Windows.Media.Brush?>? color = null,
                        string empty = "Nothing to show yet.", bool wrap = false)
    {
        Children.Clear();
        RowDefinitions.Clear();
        // Row 0 is kept for the header; if every header is blank it holds nothing and shrinks to
        // zero height.
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        if (_cols.Any(c => c.Header != ""))
        {
            for (var k = 0; k < _cols.Length; k++)
                Add(T(_cols[k].Header, 11.5, Dim, bold: true), 0, k, 0, 8);
            // The rule sits at the bottom of row 0 across all columns, below headers that keep 8
            // units of bottom margin.
            var rule = new Border { Height = 1, Background = Line, VerticalAlignment = VerticalAlignment.Bottom };
            SetColumnSpan(rule, _cols.Length);
            Children.Add(rule);
        }

        if (rows.Count == 0)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var emptyNote = T(empty, 12.5, Faint, wrap: true);
            emptyNote.Margin = new Thickness(0, 10, 0, 4);
            // The note takes row 1, directly under the header.
            SetRow(emptyNote, 1);
            SetColumnSpan(emptyNote, _cols.Length);
            Children.Add(emptyNote);
            return;
        }

        for (var r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Data row r lands in grid row r+1; cells past the column count are dropped and short
            // rows leave columns empty.
            for (var k = 0; k < _cols.Length && k < rows[r].Length; k++)
                Add(T(rows[r][k], 12.5, color?.Invoke(r, k) ?? (k == 0 ? Fg : Dim), wrap: wrap), r + 1, k, 7, 0);
        }
    }

    private void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        // Every column but the first gets an 8-unit left gap.
        t.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        SetRow(t, row);
        SetColumn(t, col);
        Children.Add(t);
    }
}

/// <summary>One page of the app.</summary>
public abstract class PageBase : UserControl
{
    /// <summary>The page's title.</summary>
    public abstract string Title { get; }

    /// <summary>True for pages that fill the window.</summary>
    public virtual bool Fills => false;

    /// <summary>Called when this page comes to the front.</summary>
    public virtual void Shown() { }
}
