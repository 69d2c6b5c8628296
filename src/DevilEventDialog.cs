/*
 * Runs a yes/no event on the window that EventStart assigned before calling Init. Either option
 * replaces the first page with a result page, and that page's only option closes the window.
 */
using UnityEngine;

public class DevilEventDialog : EventDialog
{
    public override void Init()
    {
        DialogWindow.ShowPage(new PageBuilder()
            .SetTitle("악마의 시험")
            .SetContent("악마의 시험을 받겠습니까?")
            .AddOption("예", () =>
            {
                // Showing the next page from inside an option callback runs the current page's
                // OnClose before the swap.
                DialogWindow.ShowPage(new PageBuilder()
                    .SetTitle("악마의 시험")
                    .SetContent("악마의 시험을 받았습니다.")
                    .AddOption("확인", () =>
                    {
                        DialogWindow.Close();
                    })
                    .Build()
                );
            })
            .AddOption("아니오", () =>
            {
                DialogWindow.ShowPage(new PageBuilder()
                    .SetTitle("악마의 시험")
                    .SetContent("악마의 시험을 받지 않았습니다.")
                    .AddOption("확인", () =>
                    {
                        DialogWindow.Close();
                    })
                    .Build()
                );
            })
            .Build()
        );
    }
}
