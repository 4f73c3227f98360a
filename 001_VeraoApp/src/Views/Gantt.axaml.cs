/*
 * Draws a GanttViewModel by hand on two canvases, Regua and Grafico, and rebuilds every child on
 * each redraw instead of using bindings. Changes to the collections and to the total size are
 * merged into a single posted redraw. A drag on a bar keeps its state in the _barra group of
 * fields from press to release. While the pointer moves, the control previews the new position and
 * date range in whole days. On release it either opens the task when there was no drag, redraws
 * when the drag came to zero days, or passes the day offset to the model's move or resize method.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Verao.App.ViewModels;

namespace Verao.App.Views;

/// <summary>
/// O Gantt: a régua de semanas e dias (fins de semana e folgas sombreados; clicar num dia marca ou
/// desmarca a folga), as barras com o progresso e as ligações de dependência. Arrastar o corpo de
/// uma barra move a tarefa, a borda esquerda muda o início e a direita o fim; clicar abre a tarefa;
/// o menu da barra a exclui.
/// </summary>
public partial class Gantt : UserControl
{
    /// <summary>A largura da borda de uma barra que pega o início ou o fim.</summary>
    private const double Borda = 7;

    /// <summary>
    /// Chosen when the pointer is pressed: Mover for the body of the bar, Inicio and Fim for the
    /// left and right edges.
    /// </summary>
    private enum Gesto { Mover, Inicio, Fim }

    /// <summary>
    /// The model whose events are currently subscribed, kept so the handlers can be removed when
    /// DataContext changes.
    /// </summary>
    private GanttViewModel? _modelo;
    /// <summary>
    /// True from the moment a redraw is posted until it runs.
    /// </summary>
    private bool _redesenhoPedido;

    // O arraste em curso.
    private BarraViewModel? _barra;
    /// <summary>
    /// _visual is the Border being dragged and _de is the press point in Grafico coordinates. _dias
    /// is the current offset snapped to whole days, and _arrastando becomes true once the pointer
    /// has moved 4 pixels.
    /// </summary>
    private Border? _visual;
    private Gesto _gesto;
    private Point _de;
    private int _dias;
    private bool _arrastando;

    public Gantt()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The previous model is unsubscribed first, so its changes no longer redraw this control.
        if (_modelo is not null)
        {
            _modelo.Barras.CollectionChanged -= AoMudarColecao;
            _modelo.Dias.CollectionChanged -= AoMudarColecao;
            _modelo.PropertyChanged -= AoMudarPropriedade;
        }
        _modelo = DataContext as GanttViewModel;
        if (_modelo is not null)
        {
            _modelo.Barras.CollectionChanged += AoMudarColecao;
            _modelo.Dias.CollectionChanged += AoMudarColecao;
            _modelo.PropertyChanged += AoMudarPropriedade;
        }
        // Redraws at once, which also empties both canvases when the new DataContext is not a
        // GanttViewModel.
        Redesenhar();
    }

    private void AoMudarColecao(object? sender, NotifyCollectionChangedEventArgs e) => PedirRedesenho();

    private void AoMudarPropriedade(object? sender, PropertyChangedEventArgs e)
    {
        // Only the total width and height trigger a redraw. Semanas and Ligacoes are read again
        // during any redraw that other changes post.
        if (e.PropertyName is nameof(GanttViewModel.LarguraTotal) or nameof(GanttViewModel.AlturaTotal)) PedirRedesenho();
    }

    /// <summary>Uma carga mexe nas coleções item a item; o desenho é refeito uma vez só, depois.</summary>
    private void PedirRedesenho()
    {
        if (_redesenhoPedido) return;
        _redesenhoPedido = true;
        // The flag is cleared inside the posted action, so changes that arrive before it runs are
        // covered by that same redraw.
        Dispatcher.UIThread.Post(() => { _redesenhoPedido = false; Redesenhar(); });
    }

    /// <summary>
    /// Falls back to gray when the current theme has no brush under that key.
    /// </summary>
    private IBrush Pincel(string chave) =>
        this.TryFindResource(chave, ActualThemeVariant, out var valor) && valor is IBrush pincel ? pincel : Brushes.Gray;

    private static void Por(Canvas canvas, Control controle, double x, double y)
    {
        Canvas.SetLeft(controle, x);
        Canvas.SetTop(controle, y);
        canvas.Children.Add(controle);
    }

    private void Redesenhar()
    {
        Regua.Children.Clear();
        Grafico.Children.Clear();
        if (_modelo is not { } m) return;

        // A minimum height of one row keeps the stripes for today and the days off visible when
        // there are no bars.
        double altura = Math.Max(m.AlturaTotal, GanttViewModel.AlturaLinha);
        Regua.Width = Grafico.Width = m.LarguraTotal;
        Grafico.Height = altura;

        foreach (var semana in m.Semanas)
        {
            // Week headers fill the top 22 pixels of the ruler, and day cells are placed below
            // them at y 22.
            Por(Regua, new Border
            {
                Width = semana.Largura, Height = 22, BorderBrush = Pincel("Linha"), BorderThickness = new Thickness(1, 0, 0, 1),
                Child = new TextBlock { Text = semana.Rotulo, FontSize = 11, Margin = new Thickness(6, 3, 0, 0), Foreground = Pincel("Texto2") },
            }, semana.X, 0);
        }

        foreach (var dia in m.Dias)
        {
            var folga = dia.EhFimDeSemana || dia.EhFolgaMarcada;
            var celula = new Border
            {
                Width = dia.Largura, Height = 24, Classes = { "dia" },
                Background = dia.EhHoje ? Pincel("MarcaSuave") : dia.EhFolgaMarcada ? Pincel("Hachura") : folga ? Pincel("Realce") : Brushes.Transparent,
                BorderBrush = Pincel("Linha"), BorderThickness = new Thickness(0, 0, 0, 1),
                Cursor = m.PodeMarcarDiaSemTrabalho ? new Cursor(StandardCursorType.Hand) : Cursor.Default,
                Child = dia.Largura >= 16
                    ? new TextBlock { Text = dia.Rotulo, FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Center,
                                      VerticalAlignment = VerticalAlignment.Center, Foreground = folga ? Pincel("Texto3") : Pincel("Texto2") }
                    : null,
            };
            ToolTip.SetTip(celula, dia.EhFolgaMarcada ? $"{dia.Data:dd/MM}: sem trabalho" : dia.Data.ToString("dd/MM"));
            celula.PointerPressed += (_, e) =>
            {
                // Only left presses count, and nothing happens when the model forbids marking
                // days. Handled stops the press from going any further.
                if (!m.PodeMarcarDiaSemTrabalho || !e.GetCurrentPoint(celula).Properties.IsLeftButtonPressed) return;
                e.Handled = true;
                m.AlternarDiaSemTrabalho(dia);
            };
            Por(Regua, celula, dia.X, 22);

            // Weekend and day-off columns are shaded over the whole chart height. Today gets a
            // 2-pixel line at the middle of its column. Hit testing is off so the stripes never
            // catch the pointer.
            if (folga || dia.EhHoje)
                Por(Grafico, new Rectangle
                {
                    Width = dia.EhHoje ? 2 : dia.Largura, Height = altura,
                    Fill = dia.EhHoje ? Pincel("Marca") : dia.EhFolgaMarcada ? Pincel("Hachura") : Pincel("Realce"),
                    IsHitTestVisible = false,
                }, dia.EhHoje ? dia.X + dia.Largura / 2 : dia.X, 0);
        }

        foreach (var ligacao in m.Ligacoes)
        {
            // Each link is an elbow: 6 pixels right from the predecessor's end, then vertical to
            // the successor's row, then across to its start. With X1=100, Y1=20, X2=140 and Y2=60,
            // the points are (100,20), (106,20), (106,60) and (140,60).
            var dobra = ligacao.X1 + 6;
            var figura = new PathFigure { StartPoint = new Point(ligacao.X1, ligacao.Y1), IsClosed = false };
            figura.Segments!.Add(new LineSegment { Point = new Point(dobra, ligacao.Y1) });
            figura.Segments.Add(new LineSegment { Point = new Point(dobra, ligacao.Y2) });
            figura.Segments.Add(new LineSegment { Point = new Point(ligacao.X2, ligacao.Y2) });
            Grafico.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Classes = { "ligacao" }, Stroke = Pincel("LinhaForte"), StrokeThickness = 1.4, IsHitTestVisible = false,
                Data = new PathGeometry { Figures = { figura } },
            });
        }

        // Bars are added last so they sit above the stripes and links. An offset of 6 and a height
        // of AlturaLinha − 12 centre a 28-pixel bar in its 40-pixel row.
        foreach (var barra in m.Barras)
            Por(Grafico, Barra(m, barra), barra.X, barra.Y + 6);
    }

    private Border Barra(GanttViewModel m, BarraViewModel barra)
    {
        var fundo = barra.Concluida ? Pincel("Bom") : barra.Atrasada ? Pincel("AlertaSuave") : Pincel("MarcaSuave");
        // The width is at least 4, so a zero-width bar can still be clicked. The progress fill
        // uses that width times Progresso clamped to 0..1, so width 100 at 0.3 fills 30 pixels. A
        // finished bar hides the fill.
        var visual = new Border
        {
            Classes = { "barra" }, Width = Math.Max(barra.Largura, 4), Height = GanttViewModel.AlturaLinha - 12,
            CornerRadius = new CornerRadius(6), Background = fundo, ClipToBounds = true, Cursor = new Cursor(StandardCursorType.Hand),
            BorderBrush = barra.Atrasada ? Pincel("Alerta") : Pincel("Marca"), BorderThickness = new Thickness(barra.Atrasada ? 1.5 : 0),
            Tag = barra,
            Child = new Panel
            {
                Children =
                {
                    new Border { Width = Math.Max(barra.Largura, 4) * Math.Clamp(barra.Progresso, 0, 1), HorizontalAlignment = HorizontalAlignment.Left,
                                 Background = Pincel("Marca"), Opacity = barra.Concluida ? 0 : 0.35 },
                    new TextBlock { Text = barra.Titulo, FontSize = 12, Margin = new Thickness(8, 0), VerticalAlignment = VerticalAlignment.Center,
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                    Foreground = barra.Concluida ? Pincel("SobreMarca") : Pincel("Texto") },
                },
            },
        };
        // The checklist count is appended only when the task has checklist items.
        ToolTip.SetTip(visual, $"{barra.Titulo}\n{barra.Inicio:dd/MM} – {barra.Fim:dd/MM} · {barra.DiasUteis} dias úteis"
                               + (barra.ChecklistTotal > 0 ? $" · {barra.ChecklistFeitos}/{barra.ChecklistTotal}" : ""));

        var excluir = new MenuItem { Header = "Excluir tarefa" };
        excluir.Click += async (_, _) =>
        {
            // Deletes only when the control sits in a Window and the user confirms.
            if (TopLevel.GetTopLevel(this) is Window janela
                && await AvisoDialog.Perguntar(janela, $"Excluir “{barra.Titulo}”?",
                       "A tarefa e o checklist dela serão removidos. Esta ação não pode ser desfeita.", "Excluir"))
                m.ExcluirTarefa(barra.Id);
        };
        visual.ContextMenu = new ContextMenu { Items = { excluir } };

        // Each bar handles its own press, move and release. The shared drag fields link the three
        // handlers.
        visual.PointerPressed += AoPressionar;
        visual.PointerMoved += AoArrastar;
        visual.PointerReleased += AoSoltar;
        return visual;
    }

    private void AoPressionar(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press on a bar Border starts tracking.
        if (sender is not Border { Tag: BarraViewModel barra } visual || !e.GetCurrentPoint(visual).Properties.IsLeftButtonPressed) return;
        _gesto = GestoEm(visual, e);
        (_barra, _visual, _de, _dias, _arrastando) = (barra, visual, e.GetPosition(Grafico), 0, false);
        // Capture keeps move and release events coming to this bar even after the pointer leaves
        // it.
        e.Pointer.Capture(visual);
        e.Handled = true;
    }

    /// <summary>As bordas da barra pegam o início e o fim; o resto do corpo move.</summary>
    private static Gesto GestoEm(Border visual, PointerEventArgs e)
    {
        var x = e.GetPosition(visual).X;
        // Within 7 pixels of the left edge picks the start, and within 7 pixels of the right edge
        // picks the end. On a bar narrower than 14 pixels, where the two zones overlap, the left
        // edge wins.
        return x < Borda ? Gesto.Inicio : x > visual.Width - Borda ? Gesto.Fim : Gesto.Mover;
    }

    private void AoArrastar(object? sender, PointerEventArgs e)
    {
        // Sem arraste, o ponteiro só mostra o que apertar ali faria.
        if (_barra is null && sender is Border sob)
            sob.Cursor = new Cursor(GestoEm(sob, e) == Gesto.Mover ? StandardCursorType.Hand : StandardCursorType.SizeWestEast);
        if (_modelo is not { } m || _barra is not { } barra || _visual is not { } visual) return;
        var dx = e.GetPosition(Grafico).X - _de.X;
        // Moves under 4 pixels are ignored until a drag has started, so a click with a little
        // jitter still opens the task.
        if (!_arrastando && Math.Abs(dx) < 4) return;
        _arrastando = true;
        // The offset is snapped to whole days. With LarguraDia 32, a dx of 50 gives 1.56, which
        // rounds to 2 days, a step of 64 pixels.
        _dias = (int)Math.Round(dx / m.LarguraDia);
        var passo = _dias * m.LarguraDia;
        switch (_gesto)
        {
            case Gesto.Mover:
                Canvas.SetLeft(visual, barra.X + passo);
                break;
            case Gesto.Inicio:
                // A start drag keeps at least one day. The left edge cannot pass one day before
                // the right end, and the width never falls below LarguraDia.
                Canvas.SetLeft(visual, Math.Min(barra.X + passo, barra.X + barra.Largura - m.LarguraDia));
                visual.Width = Math.Max(m.LarguraDia, barra.Largura - passo);
                break;
            case Gesto.Fim:
                visual.Width = Math.Max(m.LarguraDia, barra.Largura + passo);
                break;
        }
        // For a move, the start shown goes through Calendario.ProximoDiaUtil and the end through
        // Calendario.Fim with at least 1 for DiasUteis. Edge drags show the raw shifted dates.
        var (inicio, fim) = _gesto switch
        {
            Gesto.Mover => (m.Calendario.ProximoDiaUtil(barra.Inicio.AddDays(_dias)),
                            m.Calendario.Fim(m.Calendario.ProximoDiaUtil(barra.Inicio.AddDays(_dias)), Math.Max(1, barra.DiasUteis))),
            Gesto.Inicio => (barra.Inicio.AddDays(_dias), barra.Fim),
            _ => (barra.Inicio, barra.Fim.AddDays(_dias)),
        };
        m.RotuloPeriodo = $"{inicio:dd/MM} – {fim:dd/MM}";
        // Intervalo stays true until release, which lets the view show RotuloPeriodo while the
        // drag is in progress.
        m.Intervalo = true;
    }

    private void AoSoltar(object? sender, PointerReleasedEventArgs e)
    {
        if (_modelo is not { } m || _barra is not { } barra) return;
        e.Pointer.Capture(null);
        // The drag fields are copied and reset before the model is called, so the control is idle
        // again whatever the model's call does.
        var (arrastou, dias, gesto) = (_arrastando, _dias, _gesto);
        (_barra, _visual, _arrastando) = (null, null, false);
        m.Intervalo = false;
        m.RotuloPeriodo = "";
        e.Handled = true;
        if (!arrastou)
        {
            // A press without a drag opens the task, but only when the left button started it.
            if (e.InitialPressMouseButton == MouseButton.Left) m.AbrirTarefa(barra.Id);
            return;
        }
        // A drag that rounds back to zero days just redraws, which puts the bar back at its stored
        // position.
        if (dias == 0) { Redesenhar(); return; }
        // The model receives the raw date shifted by the day count. The snapped dates from the
        // preview label are not passed on.
        switch (gesto)
        {
            case Gesto.Mover: m.MoverPara(barra.Id, barra.Inicio.AddDays(dias)); break;
            case Gesto.Inicio: m.MoverInicioPara(barra.Id, barra.Inicio.AddDays(dias)); break;
            case Gesto.Fim: m.RedimensionarAte(barra.Id, barra.Fim.AddDays(dias)); break;
        }
    }
}
