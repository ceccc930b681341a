/*
 * Gives every page view model shared observable busy, title, status and connection state, plus
 * helpers built on the static Calriren.client. RegisterMsg and UnregisterMsg attach and detach a
 * handler on the client's message event, which routes messages to an overridable OnMsgReceived.
 * The request wrappers forward to the client and return false when there is none. Alert and
 * confirm dialogs appear on whichever page is currently showing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Controls;
using System;
using System.Threading.Tasks;

namespace MauiOrder.ViewModels;

/// <summary>
/// 모든 ViewModel의 기본 클래스
/// 로딩, 제목, 상태 메시지 등 공통 기능 포함
/// TCP 메시지 수신 처리 기본 제공
/// </summary>
public partial class BaseViewModel : ObservableObject
{
  // -- ------------------------------------------------------------------
  // 로딩 상태 (버튼 기능 막기)
  [ObservableProperty]
  bool isBusy;

  // 페이지 제목
  [ObservableProperty]
  string title = "";

  // 하단 상태 메시지
  [ObservableProperty]
  string statusMsg = "";

  // 서버 연결 상태
  [ObservableProperty]
  bool isConnected;

  // 메시지 이벤트 등록 여부
  bool _isMsgRegistered;

  // -- ------------------------------------------------------------------
  // 서버 메시지 이벤트 등록
  public void RegisterMsg()
  {
    // The flag keeps the handler from being attached twice, so repeated calls still deliver each
    // message to OnMsgReceived only once.
    if (_isMsgRegistered)
      return;

    // With no client the flag stays false, so a later call can still attach once a client exists.
    if (Calriren.client != null)
    {
      Calriren.client.MsgEvent += OnMsgReceived;
      _isMsgRegistered = true;
    }
  }

  // 서버 메시지 이벤트 해제
  public void UnregisterMsg()
  {
    if (!_isMsgRegistered)
      return;

    if (Calriren.client != null)
    {
      Calriren.client.MsgEvent -= OnMsgReceived;
      _isMsgRegistered = false;
    }
  }

  // 메시지 수신 처리 (자식에서 override)
  protected virtual void OnMsgReceived(string gu, string msg)
  {
    // 하위 ViewModel에서 구현
  }

  // -- ------------------------------------------------------------------
  // 공통 메시지 전송 함수들
  protected bool SendSQL(string sql, int cnt, string rc)
  {
    // With no client this returns false without throwing; otherwise it returns the client's own
    // result.
    return Calriren.client?.SQL(sql, cnt, rc) ?? false;
  }

  protected bool SendEXEC(string msg, string table, string sql, string rc)
  {
    return Calriren.client?.EXEC(msg, table, sql, rc) ?? false;
  }

  protected void Notify(string msg)
  {
    StatusMsg = msg;
  }

  protected static Task AlertAsync(string title, string msg, string cancel = "확인")
  {
    // With no page, callers awaiting the alert simply continue without a dialog.
    var page = GetCurrentPage();
    if (page == null)
      return Task.CompletedTask;

    return page.DisplayAlertAsync(title, msg, cancel);
  }

  protected static async Task<bool> ConfirmAsync(string title, string msg, string accept = "예", string cancel = "아니오")
  {
    var page = GetCurrentPage();
    // With no page, this returns false, the same result as the user choosing cancel.
    if (page == null)
      return false;

    return await page.DisplayAlertAsync(title, msg, accept, cancel);
  }

  static Page? GetCurrentPage()
  {
    // The Shell's visible page is preferred; otherwise the first window's root page is used.
    if (Shell.Current?.CurrentPage != null)
      return Shell.Current.CurrentPage;

    if (Application.Current?.Windows.Count > 0)
      return Application.Current.Windows[0].Page;

    return null;
  }
}
