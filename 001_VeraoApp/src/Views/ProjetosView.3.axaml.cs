/*
 * Builds one project card as a control tree in code rather than markup, with every binding left
 * without a source so it resolves against whatever DataContext the card receives. The card's Tag
 * carries that same item. Its pointer, context-request and menu events go to handlers on the view,
 * which can read the item from the sender's Tag. Classes such as atrasado, pausado and vencido are
 * switched on and off by bound flags, so styles keyed to those class names set the card's look.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Verao.App.ViewModels;

namespace Verao.App.Views;

public partial class ProjetosView : UserControl
{
    /// <summary>
    /// Each call returns a fresh, unparented Border, so every card gets its own controls, context
    /// menu and event subscriptions.
    /// </summary>
    private Border CriarCartaoProjeto()
    {
        var cartao = new Border();
        cartao.Classes.Add("cartaoProjeto");
        cartao.BindClass("atrasado", new Binding("Atrasado"), null);
        cartao.BindClass("apagado", new Binding("Arquivado"), null);
        // An empty Binding has no path, so Tag receives the whole data item rather than one of its
        // properties.
        cartao.Bind(Control.TagProperty, new Binding());
        cartao.PointerPressed += Projeto_PointerPressed;
        cartao.ContextRequested += Projeto_ContextRequested;

        var menu = new ContextMenu();
        var menuEditar = new MenuItem { Header = "Editar projeto" };
        menuEditar.Click += MenuEditar_Click;
        menu.Items.Add(menuEditar);
        menu.Items.Add(new Separator());
        var menuExcluir = new MenuItem { Header = "Excluir projeto" };
        menuExcluir.Click += MenuExcluir_Click;
        menu.Items.Add(menuExcluir);
        // A separate menu is built for each card, but its items share the view's click handlers.
        cartao.ContextMenu = menu;

        var conteudo = new StackPanel { Spacing = 11 };
        cartao.Child = conteudo;

        // The chip sits in column 0 and the badge in column 2; the star column between them takes
        // the spare width and pushes the badge to the right edge.
        var cabecalho = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        conteudo.Children.Add(cabecalho);

        var chip = new Border();
        Grid.SetColumn(chip, 0);
        chip.Classes.Add("chip");
        chip.Bind(Visual.IsVisibleProperty, new Binding("TemCodigo"));
        var chipTexto = new TextBlock();
        chipTexto.Classes.Add("chipTexto");
        chipTexto.Bind(TextBlock.TextProperty, new Binding("Codigo"));
        chip.Child = chipTexto;
        cabecalho.Children.Add(chip);

        var selo = new Border();
        Grid.SetColumn(selo, 2);
        selo.Classes.Add("selo");
        // Each class follows its own flag, so more than one can be set at once and the styles
        // decide which wins.
        selo.BindClass("pausado", new Binding("Pausado"), null);
        selo.BindClass("concluido", new Binding("Concluido"), null);
        selo.BindClass("arquivado", new Binding("Arquivado"), null);
        var seloTexto = new TextBlock();
        seloTexto.Classes.Add("seloTexto");
        seloTexto.Bind(TextBlock.TextProperty, new Binding("SituacaoTexto"));
        selo.Child = seloTexto;
        cabecalho.Children.Add(selo);

        var textos = new StackPanel { Spacing = 3 };
        conteudo.Children.Add(textos);

        var titulo = new TextBlock();
        titulo.Bind(TextBlock.TextProperty, new Binding("Nome"));
        titulo.Classes.Add("tituloSecao");
        titulo.TextWrapping = TextWrapping.Wrap;
        titulo.LineHeight = 21;
        textos.Children.Add(titulo);

        var descricao = new TextBlock();
        descricao.Bind(TextBlock.TextProperty, new Binding("Cliente"));
        descricao.Bind(Visual.IsVisibleProperty, new Binding("TemCliente"));
        descricao.FontSize = 11.5;
        descricao.Bind(TextBlock.ForegroundProperty, descricao.GetResourceObservable("Texto2"));
        textos.Children.Add(descricao);

        var progresso = new StackPanel { Spacing = 5 };
        progresso.Bind(Visual.IsVisibleProperty, new Binding("TemTarefas"));
        conteudo.Children.Add(progresso);

        var barra = new ProgressBar();
        barra.Classes.Add("check");
        barra.Minimum = 0;
        // With a 0 to 1 range, TarefasFracao is read as a fraction: 0.75 fills three quarters of
        // the bar.
        barra.Maximum = 1;
        barra.Bind(ProgressBar.ValueProperty, new Binding("TarefasFracao"));
        progresso.Children.Add(barra);

        var resumo = new TextBlock { FontSize = 10.5 };
        resumo.Bind(TextBlock.ForegroundProperty, resumo.GetResourceObservable("Texto3"));
        var resumoContagem = new Run();
        resumoContagem.Bind(Run.TextProperty, new Binding("TarefasTexto"));
        // The text is the bound count, a space, then the fixed label.
        resumo.Inlines!.Add(resumoContagem);
        resumo.Inlines.Add(" ");
        resumo.Inlines.Add(new Run { Text = "tarefas concluídas" });
        progresso.Children.Add(resumo);

        var prazo = new TextBlock();
        prazo.Bind(TextBlock.TextProperty, new Binding("EntregaTexto"));
        prazo.Bind(Visual.IsVisibleProperty, new Binding("TemEntrega"));
        prazo.Classes.Add("prazoProjeto");
        // The vencido class follows the same Atrasado flag that sets the card's atrasado class.
        prazo.BindClass("vencido", new Binding("Atrasado"), null);
        prazo.FontSize = 11;
        conteudo.Children.Add(prazo);

        return cartao;
    }
}
