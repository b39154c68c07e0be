/*
 * Handles the main form's events for the timeline grid, the embedded browser, the context menus
 * and the toolbar. The grid's and the browser's mouse and key handlers share the same moves:
 * MoveUp, MoveDown and MoveNextNotOpened. The grid and menu handlers set _NowContextMenuOdbStatus
 * and _NowContextMenuOdbDirectMessage, which the menu commands then act on. Cell painting draws
 * follow marks and profile icons. Icons not yet cached go into shared download state, locked on
 * _ImageDownloadRows, and thread-pool workers fetch them and repaint their rows. Top-level browser
 * navigation is cancelled and replayed through BeforeNavigateAction, and hovered short URLs are
 * expanded from a local table or on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using AxSHDocVw;
using MISAZO.BouyomiChanApp;
using MISAZO.Controls;
using MISAZO.Utility;
using TwitterClientApp.Model;
using HTA = System.Collections.Generic.Dictionary<System.String, System.Object>;

namespace TwitterClientApp.GUI {
  public sealed partial class FormTwitter {
    private void dataGridView_MouseDown(object sender, MouseEventArgs e) {
      switch (e.Button) {
      case MouseButtons.Right:
        // A right-click with zero or one selected rows moves the selection to the clicked row.
        // With several rows selected, the selection is kept so that multi-select menu commands
        // apply to all of them.
        if (dataGridView.SelectedRows != null && dataGridView.SelectedRows.Count <= 1) {
          dataGridView.ClearSelection();
          DataGridView.HitTestInfo hit = dataGridView.HitTest(e.X, e.Y);
          if (hit.Type == DataGridViewHitTestType.Cell) {
            // Setting CurrentCell selects the hit row. A click on a header or on empty space
            // leaves the selection cleared.
            dataGridView.CurrentCell = dataGridView.Rows[hit.RowIndex].Cells[(int)Columns.名前];
          }
        }
        break;
      case MouseButtons.XButton1:
        // Control.MouseButtons is the live button state. Holding the left button while pressing a
        // side button moves one row; otherwise XButton1 jumps to the next unopened item.
        if ((Control.MouseButtons & MouseButtons.Left) != 0) {
          MoveDown();
        } else {
          MoveNextNotOpened();
        }
        break;
      case MouseButtons.XButton2:
        // XButton2 does something only while the left button is held.
        if ((Control.MouseButtons & MouseButtons.Left) != 0) {
          MoveUp();
        }
        break;
      case MouseButtons.Middle:
        // A middle click acts exactly like the toolbar's open button.
        toolStripButtonViewOpen.PerformClick();
        break;
      }
    }

    private void dataGridView_DoubleClick(object sender, MouseEventArgs e) {
      if (e.Button == MouseButtons.Left && dataGridView.CurrentRow != null) {
        DgvTagItemStatus tag_status = dataGridView.CurrentRow.Tag as DgvTagItemStatus;
        if (tag_status == null) {
          DgvTagItemDirectMessage tag_dm = dataGridView.CurrentRow.Tag as DgvTagItemDirectMessage;
          if (tag_dm == null) {
            // Rows that are neither a status nor a direct message clear both targets, so the reply
            // command gets no target.
            _NowContextMenuOdbStatus = null;
            _NowContextMenuOdbDirectMessage = null;
          } else {
            _NowContextMenuOdbStatus = null;
            _NowContextMenuOdbDirectMessage = tag_dm.OdbDirectMessage;
          }
        } else {
          _NowContextMenuOdbStatus = tag_status.OdbStatus;
          _NowContextMenuOdbDirectMessage = null;
        }
        // ToolStripItem.PerformClick raises Click only on an enabled item, so the reply item is
        // enabled first whatever state the menu last left it in.
        ToolStripMenuItem返事を書く.Enabled = true;
        ToolStripMenuItem返事を書く.PerformClick();
      }
    }

    private void dataGridView_CellMouseMove(object sender, DataGridViewCellMouseEventArgs e) {
      if (e.RowIndex >= 0) {
        DataGridViewRow row = dataGridView.Rows[e.RowIndex];
        DgvTagItem item = row.Tag as DgvTagItem;
        // The body cell is re-measured once per item, the first time the pointer passes over its
        // row. SizeFited keeps later moves from repeating it.
        if (!item.SizeFited) {
          dataGridView.UpdateCellValue((int)Columns.本文, row.Index);
          item.SizeFited = true;
        }
      }
    }

    /// <summary>
    /// Only the 名前 and 画像 columns are custom drawn. Other columns, and cells where e.Handled stays
    /// false, get default painting.
    /// </summary>
    private void dataGridView_CellPainting(object sender, DataGridViewCellPaintingEventArgs e) {
      try {
        if (e.RowIndex >= 0) {
          bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
          switch ((Columns)e.ColumnIndex) {
          case Columns.名前: {
              // Friend and follower gives WayTwo, friend only gives WayOneU, and follower only
              // gives WayOneD. With no mark, or for a non-status row, the cell is left to default
              // painting.
              if (_Setting.ShowFriendMarkOnGrid) {
                DataGridViewRow row = dataGridView.Rows[e.RowIndex];
                DgvTagItemStatus tagStatus = row.Tag as DgvTagItemStatus;
                Image mark;
                if (tagStatus == null) {
                  mark = null;
                } else if (_Client.Setting.Friends.Contains(tagStatus.OdbStatus.User.Id)) {
                  if (_Client.Setting.Followers.Contains(tagStatus.OdbStatus.User.Id)) {
                    mark = _ImageFiles.WayTwo;
                  } else {
                    mark = _ImageFiles.WayOneU;
                  }
                } else if (_Client.Setting.Followers.Contains(tagStatus.OdbStatus.User.Id)) {
                  mark = _ImageFiles.WayOneD;
                } else {
                  mark = null;
                }
                if (mark != null) {
                  e.Handled = true;
                  e.PaintBackground(e.CellBounds, selected);
                  // The 16×16 icon is right-aligned with a 1px margin and vertically centred. For
                  // a cell 22px high the icon's top is Y + 11 - 8, which is Y + 3.
                  e.Graphics.DrawImage(mark,
                    e.CellBounds.Right - 16 - 1,
                    e.CellBounds.Y + ((e.CellBounds.Height / 2) - 16 / 2),
                    16, 16);
                  // The name is drawn over the whole cell with _StringFormatLC, in white on a
                  // selected row and black otherwise, because default painting is skipped.
                  e.Graphics.DrawString(e.Value as string, e.CellStyle.Font,
                    selected ? Brushes.White : Brushes.Black, e.CellBounds, _StringFormatLC);
                }
              }
            }; break;
          case Columns.画像: {
              DataGridViewRow row = dataGridView.Rows[e.RowIndex];
              DgvTagItemStatus tagStatus = row.Tag as DgvTagItemStatus;
              // The URL depends on the row kind. For a status whose user Id is 0, it comes from
              // UserShortDic by FromUserId. For a direct message it is the other party's image:
              // the recipient when this account sent it. For a user row it is that user's image.
              String url = null;
              if (tagStatus != null) {
                // ステータスの画像
                if (tagStatus.OdbStatus.User.Id == 0) {
                  // ステータスのユーザー情報はないことになっているので、ローカルキャッシュから画像を取る
                  OdbUserShort userShort;
                  if (_Client.UserShortDic.TryGetValue(tagStatus.OdbStatus.FromUserId, out userShort)) {
                    url = userShort.ProfileImageUrl;
                  } else {
                    url = null;
                  }
                } else {
                  url = tagStatus.OdbStatus.User.ProfileImageUrl;
                }
              } else {
                // ダイレクトメッセージの相手の画像
                DgvTagItemDirectMessage tagDm = row.Tag as DgvTagItemDirectMessage;
                if (tagDm != null) {
                  if (tagDm.OdbDirectMessage.Sender.Id == _Client.UserId) {
                    url = tagDm.OdbDirectMessage.Recipient.ProfileImageUrl;
                  } else {
                    url = tagDm.OdbDirectMessage.Sender.ProfileImageUrl;
                  }
                } else {
                  // ユーザー情報から
                  DgvTagItemUser tagUser = row.Tag as DgvTagItemUser;
                  if (tagUser != null) {
                    url = tagUser.OdbUser.ProfileImageUrl;
                  }
                }
              }
              if (url != null) {
                // 画像の縮小
                url = url.Replace("_normal.", "_mini.");
                Bitmap image = _Client.ImageCache.GetCache(url);
                if (image == null) {
                  // On a cache miss only the background is painted now. The icon appears once a
                  // worker finishes and repaints the row.
                  e.PaintBackground(e.CellBounds, selected);
                  int threadNum = int.MinValue;
                  lock (_ImageDownloadRows) {
                    // A URL that once failed is never queued again in this code, and its cell
                    // falls back to default painting.
                    if (_ImageDownloadFails.Contains(url)) {
                      // 画像取得で失敗してる
                      e.Handled = false;
                    } else {
                      e.Handled = true;
                      List<int> getRows;
                      if (_ImageDownloadRows.TryGetValue(url, out getRows)) {
                        // 画像取得中次の機会に描画
                        getRows.Add(e.RowIndex);
                      } else {
                        // 画像取得
                        getRows = new List<int>();
                        getRows.Add(e.RowIndex);
                        _ImageDownloadRows.Add(url, getRows);
                        // The stack is LIFO, so the most recently requested URL is fetched first.
                        _ImageDownloadStack.Push(url);
                        // A worker slot is claimed only when one of _ImageDownloadThreadCount is
                        // free. Otherwise threadNum stays int.MinValue and the URL waits on the
                        // stack for a running worker.
                        for (int i = 0; i < _ImageDownloadThreadCount; i++) {
                          if (!_ImageDownloadThreads[i]) {
                            _ImageDownloadThreads[i] = true;
                            threadNum = i;
                            break;
                          }
                        }
                      }
                    }
                  }
                  if (threadNum != int.MinValue) {
                    // The view number is captured so the worker stops once the user switches view.
                    // Any URLs still on the stack stay there along with their row entries.
                    int viewNum = _NowViewProviderNum;
                    ThreadPool.QueueUserWorkItem(delegate(object obj) {
                      try {
                        while (true) {
                          if (viewNum != _NowViewProviderNum) {
                            break;
                          }
                          String getUrl;
                          lock (_ImageDownloadRows) {
                            // The worker ends when the stack is empty. It is checked under the
                            // same lock that painting uses to push.
                            if (_ImageDownloadStack.Count == 0) {
                              break;
                            }
                            getUrl = _ImageDownloadStack.Pop();
                          }

                          // The download runs outside the lock so that painting on the UI thread
                          // is not blocked.
                          Bitmap getImage = _Client.ImageCache.GetWeb(getUrl, GetWebImageAction);
                          if (getImage == null) {
                            // A failed URL loses its pending rows and is added to the fail list,
                            // so later paints stop asking for it.
                            lock (_ImageDownloadRows) {
                              _ImageDownloadRows.Remove(getUrl);
                              if (!_ImageDownloadFails.Contains(getUrl)) {
                                _ImageDownloadFails.Add(getUrl);
                              }
                              continue;
                            }
                          } else {
                            lock (_ImageDownloadRows) {
                              List<int> rows;
                              // Row indices belong to the view in which they were recorded. The
                              // repaint therefore runs on the UI thread only if that view is still
                              // shown.
                              if (_ImageDownloadRows.TryGetValue(getUrl, out rows)) {
                                _ImageDownloadRows.Remove(getUrl);
                                this.SmartBeginInvoke(delegate() {
                                  if (viewNum == _NowViewProviderNum) {
                                    foreach (Int32 rowIndex in rows) {
                                      dataGridView.UpdateCellValue((int)Columns.画像, rowIndex);
                                    }
                                  }
                                });
                              }
                            }
                          }
                        }
                      } catch (Exception) {
                      } finally {
                        // The slot is freed under the lock even after an exception, so a later
                        // paint can start a new worker.
                        lock (_ImageDownloadRows) {
                          _ImageDownloadThreads[threadNum] = false;
                        }
                      }
                    });
                  }
                } else {
                  e.Handled = true;
                  e.PaintBackground(e.CellBounds, selected);
                  // The cached bitmap is disposed once drawn. It is drawn 24×24 at Left + 1 and
                  // vertically centred.
                  using (image) {
                    e.Graphics.DrawImage(image,
                      new Rectangle(e.CellBounds.Left + 1, e.CellBounds.Top + (e.CellBounds.Height - 24) / 2, 24, 24));
                  }
                }
              }
            }; break;
          }
        }
      } catch (Exception ex) {
        if (dataGridView.IsHandleCreated && !_Closing) {
          Log.Add("dataGridView_CellPainting", ex.ToString(), LogType.Error | LogType.FILE);
        }
      }
    }

    private void webBrowser_BeforeNavigate(object sender, DWebBrowserEvents2_BeforeNavigate2Event e) {
      // Only top-level navigations, where pDisp is the browser application itself, are cancelled.
      // Frame navigations proceed normally.
      if (e.pDisp == webBrowser.Browser.Application) {
        e.cancel = true;
        // BeginInvoke runs BeforeNavigateAction after this COM event has returned, not inside it.
        this.BeginInvoke((MethodInvoker)delegate() {
          BeforeNavigateAction(e, webBrowser.Browser);
        });
      }
    }

    private void webBrowser_BeforeNewWindow(object sender, DWebBrowserEvents2_BeforeNavigate2Event e) {
      // Every new-window request is cancelled and routed through the same action as top-level
      // navigation.
      e.cancel = true;
      this.BeginInvoke((MethodInvoker)delegate() {
        BeforeNavigateAction(e, webBrowser.Browser);
      });
    }

    private void webBrowser_BrowserMouseDown(object sender, MouseEventArgs e) {
      // Clicking in the browser marks the selected current row as opened and restyles it before
      // the side-button handling.
      if (dataGridView.CurrentRow != null && dataGridView.CurrentRow.Selected) {
        DgvTagItem item = dataGridView.CurrentRow.Tag as DgvTagItem;
        if (item != null && !item.Opened) {
          item.Open(this);
          SetCellStyle(dataGridView.CurrentRow);
        }
      }
      // The side buttons mirror the grid's behaviour. The middle button has no action here.
      switch (e.Button) {
      case MouseButtons.XButton1:
        if ((Control.MouseButtons & MouseButtons.Left) != 0) {
          MoveDown();
        } else {
          MoveNextNotOpened();
        }
        break;
      case MouseButtons.XButton2:
        if ((Control.MouseButtons & MouseButtons.Left) != 0) {
          MoveUp();
        }
        break;
      }
    }

    private void webBrowser_BrowserPreProcessKeyDown(object sender, KeyEventArgs e) {
      switch (e.KeyCode) {
      case Keys.Space:
        MoveNextNotOpened();
        e.SuppressKeyPress = true;
        break;
      // Plain Up and Down stay with the browser for scrolling. Only Ctrl+Up and Ctrl+Down move
      // between rows.
      case Keys.Up:
        if (e.Control) {
          MoveUp();
          e.SuppressKeyPress = true;
        }
        break;
      case Keys.Down:
        if (e.Control) {
          MoveDown();
          e.SuppressKeyPress = true;
        }
        break;
      case Keys.Right:
      default:
        // Right and every other key not handled above are forwarded to the form's own KeyDown
        // handler.
        this.FormTwitter_KeyDown(sender, e);
        break;
      }
    }

    private void webBrowser_Layout(object sender, LayoutEventArgs e) {
      // Centres the ads panel 10px left of middle and 3px above the bottom. For a 600px browser
      // and a 300px panel, x = 150 - 10 = 140.
      adsPanel.Location = new Point((webBrowser.Width - adsPanel.Width) / 2 - 10, webBrowser.Height - adsPanel.Height - 3);
    }

    private void webBrowser_Browser_StatusTextChange(object sender, DWebBrowserEvents2_StatusTextChangeEvent e) {
      // This helper puts the expanded URL into the title tooltip of each anchor whose inner HTML
      // equals the short URL. It releases each element's COM object and ignores errors.
      DlgVoid<String, String> setLinkTitles = delegate(String prvUrl, String newUrl) {
        try {
          if (!prvUrl.Equals(newUrl)) {
            foreach (HtmlElement a in _IE.Document.Links) {
              if (a.InnerHtml.Equals(prvUrl)) {
                a.SetAttribute("title", "短縮解除\r\n" + newUrl);
              }
              Marshal.ReleaseComObject(a.DomElement);
            }
          }
        } catch (Exception) { }
      };

      String txt = e.text;
      if (txt.StartsWith("http://") || txt.StartsWith("https://")) {
        String url;
        // A true result with a null URL means nothing to expand, so the hovered URL itself is
        // shown unescaped. A non-null result is shown and also written to the link titles.
        if (_Client.TryExpandedShortUrlLocal(txt, out url)) {
          if (url == null) {
            url = Uri.UnescapeDataString(txt);
          } else {
            url = Uri.UnescapeDataString(url);
            setLinkTitles(txt, url);
          }
          SetMessageB(url);
        } else {
          WaitCallback cb = delegate(object obj) {
            // TryEnter drops a hover that arrives while another expansion is running instead of
            // queuing it. Only one remote lookup runs at a time.
            if (Monitor.TryEnter(_ShortenUrlSync)) {
              try {
                String getUrl = Uri.UnescapeDataString(_Client.ExpandShortUrl(txt));
                this.SmartBeginInvoke(delegate() {
                  this.SetMessageB(getUrl);
                  setLinkTitles(txt, getUrl);
                });
              } catch (Exception) {
              } finally {
                Monitor.Exit(_ShortenUrlSync);
              }
            }
          };
          ThreadPool.QueueUserWorkItem(cb);
        }
      } else if (txt.StartsWith("cmd://showuser2a@")) {
        String name = txt.Replace("cmd://showuser2a@", "").Replace("/", "");
        OdbUser cuser;
        if (_Client.NameDic.TryGetValue(name.ToLower(), out cuser)) {
          Point pt = panelWebBrowser.PointToClient(Control.MousePosition);
          pt.Offset(10, 15);
          ShowUserInfoToolTip(panelWebBrowser, cuser, pt);
        } else {
          SetMessageB(name + "の情報は未取得です");
        }
      } else {
        // Any other status text clears the message and hides the user tooltip.
        SetMessageB(null);
        HideUserInfoToolTip();
      }
    }

    private void adsPanel_AdsClosed(object sender, MISAZO.Controls.AdsPanel.AdsClosedEventArgs e) {
      // A clicked ad with a URL opens it and delays the next ad by 8 hours. Closing without a
      // click delays it by 60 minutes, and a click without a URL leaves the time unchanged.
      if (e.Clicked) {
        try {
          String url = e.NavigateArg.uRL as String;
          if (url != null) {
            OpenBrowser(url);
            _NextAdsShowTime = DateTime.Now.AddHours(8);
          }
        } catch (Exception) { }
      } else {
        _NextAdsShowTime = DateTime.Now.AddMinutes(60);
      }
    }

    private void contextMenuStripTree_Opening(object sender, CancelEventArgs e) {
      // The tree menu copies the enabled state of the matching toolbar buttons.
      ToolStripMenuItem更新.Enabled = toolStripButtonViewReload.Enabled;
      ToolStripMenuItem既読にする.Enabled = toolStripButtonViewOpen.Enabled;
      ToolStripMenuItem設定.Enabled = toolStripButtonTreeSetting.Enabled;
      ToolStripMenuItem削除.Enabled = toolStripButtonTreeDelete.Enabled;

      if (treeView.SelectedNode != null) {
        bool addOption = true;
        String addName = null;
        DlgVoidVoid addAct = null;
        TreeNode node = treeView.SelectedNode;
        // The walk up to the root decides which topic tree the selection is in, so any depth under
        // Geo, Keyword, List or User offers an add command.
        while (node.Parent != null) {
          node = node.Parent;
        }
        if (node == _TopicNodes[TopicIds.Geo]) {
          addName = "この下に位置を追加";
          addAct = delegate() { AddTargetGeo(RectangleF.Empty); };
        } else if (node == _TopicNodes[TopicIds.Keyword]) {
          addName = "この下にキーワードを追加";
          addAct = delegate() { AddTargetKeyword(null); };
        } else if (node == _TopicNodes[TopicIds.List]) {
          addName = "この下にリストを追加";
          addAct = delegate() { AddTargetList(null); };
        } else if (node == _TopicNodes[TopicIds.User]) {
          addName = "この下にユーザーを追加";
          addAct = delegate() { AddTargetUser(null); };
        } else {
          addOption = false;
        }
        ToolStripMenuItem項目を追加.Visible = addOption;
        ToolStripMenuItem項目を追加.Text = addName;
        // Tag holds the action the add item runs when clicked. It is null when the item is hidden.
        ToolStripMenuItem項目を追加.Tag = addAct;

        TvTagItem tag = treeView.SelectedNode.Tag as TvTagItem;
        if (tag != null && tag.ViewProvider != null) {
          ViewProviderTarget vpTarget = tag.ViewProvider as ViewProviderTarget;
          if (vpTarget != null && vpTarget.Target != null && vpTarget.Target.IsTimerCheck) {
            StringBuilder msg = new StringBuilder();
            msg.Append("前回 : " + vpTarget.Target.TimerCheckPrev.ToString("HH:mm:ss"));
            if (vpTarget.Target.TimerCheck) {
              // Seconds left equals the span minus the seconds since the last check. For a span of
              // 300 with the last check 120s ago, it shows 180. It goes negative if a check is
              // overdue.
              int next = vpTarget.Target.TimerCheckSpan - (int)((DateTime.Now - vpTarget.Target.TimerCheckPrev).TotalSeconds);
              msg.Append("  次回 : " + next.ToString() + "秒後");
            }
            ToolStripMenuItemHeader.Text = msg.ToString();
            ToolStripMenuItemHeader.Visible = true;
          } else {
            ToolStripMenuItemHeader.Visible = false; ;
          }
        }
      }
    }

    /// <summary>
    /// Works out which status or direct message the view menu acts on, and enables its items to
    /// match. The target comes from the grid row or from the browser's current status.
    /// </summary>
    private void contextMenuStripView_Opening(object sender, CancelEventArgs e) {
      bool local;
      bool selectSingle, selectMulti, isMine;
      OdbUser user;
      if (contextMenuStripView.SourceControl == dataGridView) {
        if (dataGridView.CurrentRow == null) {
          _NowContextMenuOdbStatus = null;
          _NowContextMenuOdbDirectMessage = null;
          selectMulti = selectSingle = false;
          isMine = false;
          user = null;
          // Without a current row, or for rows that are neither status nor direct message, the
          // menu is cancelled and the enable logic below is skipped.
          e.Cancel = true;
        } else {
          DgvTagItemStatus tagStatus = dataGridView.CurrentRow.Tag as DgvTagItemStatus;
          if (tagStatus == null) {
            DgvTagItemDirectMessage tagDirectMessage = dataGridView.CurrentRow.Tag as DgvTagItemDirectMessage;
            if (tagDirectMessage == null) {
              _NowContextMenuOdbStatus = null;
              _NowContextMenuOdbDirectMessage = null;
              selectSingle = false;
              isMine = false;
              user = null;
              e.Cancel = true;
            } else {
              _NowContextMenuOdbStatus = null;
              _NowContextMenuOdbDirectMessage = tagDirectMessage.OdbDirectMessage;
              selectSingle = false;
              isMine = false;
              // For a direct message the user is the other party: the sender unless this account
              // sent it.
              user = tagDirectMessage.OdbDirectMessage.Sender.Id != _Client.UserId ? tagDirectMessage.OdbDirectMessage.Sender : tagDirectMessage.OdbDirectMessage.Recipient;
            }
          } else {
            _NowContextMenuOdbStatus = tagStatus.OdbStatus;
            _NowContextMenuOdbDirectMessage = null;
            selectSingle = true;
            isMine = _Client.CheckStatusIsMine(_NowContextMenuOdbStatus);
            user = tagStatus.OdbStatus.User;
          }
          if (dataGridView.SelectedRows.Count > 1) {
            selectMulti = true;
          } else {
            selectMulti = false;
          }
        }
        // Both counters are increased on every opening, whichever control the menu came from.
        _NowContextMenuOdbStatusNum++;
        _NowContextMenuOdbDirectMessageNum++;
        local = true;
      } else {
        _NowContextMenuOdbStatus = _NowWebStatus;
        _NowContextMenuOdbDirectMessage = null;
        _NowContextMenuOdbStatusNum++;
        _NowContextMenuOdbDirectMessageNum++;
        local = false;
        selectMulti = selectSingle = false;
        // Content opened from the browser always counts as one selected status.
        selectSingle = true;
        isMine = _Client.CheckStatusIsMine(_NowContextMenuOdbStatus);
        user = _NowWebStatus.User;
      }
      if (!e.Cancel) {
        bool isShortUserData;
        String uName, uScreenName;
        // User Id 0 marks short user data. Both shown names come from the cached ScreenName, or
        // are null when no cache entry exists.
        if (user.Id == 0) {
          isShortUserData = true;
          OdbUserShort userShort;
          if (_Client.UserShortDic.TryGetValue(_NowContextMenuOdbStatus.FromUserId, out userShort)) {
            uName = userShort.ScreenName;
            uScreenName = userShort.ScreenName;
          } else {
            uName = null;
            uScreenName = null;
          }
        } else {
          isShortUserData = false;
          uName = user.Name;
          uScreenName = user.ScreenName;
        }

        bool isFriend = _Client.Setting.Friends.Contains(user.Id);
        bool isFollower = _Client.Setting.Followers.Contains(user.Id);
        String friend;
        if (isFriend && isFollower) {
          friend = " - 相互フォロー";
        } else if (isFriend) {
          friend = " - フォローしてる";
        } else if (isFollower) {
          friend = " - フォローされてる";
        } else {
          friend = "";
        }
        ToolStripMenuItemViewHeader.Text = selectMulti ? "複数選択" : (uName + " [" + uScreenName + "]" + friend);
        ToolStripMenuItem返事を書く.Enabled = !selectMulti;
        ToolStripMenuItem返事を書くRT.Enabled = selectMulti ? false : selectSingle;
        ToolStripMenuItem返事を書くQT.Enabled = selectMulti ? false : selectSingle;
        // A direct message can be sent only for a single selected status whose author follows this
        // account.
        ToolStripMenuItem返事を書くダイレクトメッセージ.Enabled = (selectMulti || !selectSingle) ? false : isFollower;
        ToolStripMenuItem返事を書く選択した全ユーザ宛.Enabled = selectMulti;
        ToolStripMenuItemリツイートする.Enabled = selectMulti ? false : selectSingle;
        ToolStripMenuItemお気に入りに登録する.Enabled = !selectMulti && selectSingle && !_NowContextMenuOdbStatus.Favorited;

        ToolStripMenuItemこのユーザーをフォローする.Text = isFriend ? "このユーザーのフォローを解除する" : "このユーザーをフォローする";
        ToolStripMenuItemこのユーザーをフォローする.Enabled = !selectMulti && !isShortUserData;
        // Adding a user as a target stays possible in a temporary view even if that user is
        // already a target.
        ToolStripMenuItemこのユーザーを取得対象に登録する.Enabled = !selectMulti && (NowShowTempViewProvider || !_Client.TargetUsers.ContainsKey(user.Id));
        ToolStripMenuItemこのユーザーをブラックリストに登録する.Enabled = !selectMulti && !_Setting.Client.BlackListUsers.Contains(user.ScreenName);
        ToolStripMenuItemこのユーザーのツイート一覧を表示する.Enabled = !selectMulti;
        ToolStripMenuItemこのユーザーのフォローしてるされてる一覧を表示する.Enabled = !selectMulti;
        ToolStripMenuItem既読＿選択.Enabled = local && selectMulti;
        ToolStripMenuItem既読＿すべて.Enabled = local;
        ToolStripMenuItemブラウザ＿ユーザー.Enabled = !selectMulti;
        ToolStripMenuItemブラウザ＿選択したツイート.Enabled = selectMulti ? false : selectSingle;
        ToolStripMenuItem削除_ローカルで非表示にする.Enabled = local;
        // Deleting from the server is offered only for this account's own single status with full
        // user data.
        ToolStripMenuItem削除_サーバーから消去する.Enabled = isMine && !selectMulti && selectSingle && !isShortUserData;
        // The open time is recorded here and read by the Closing handler.
        _ContextMenuStripViewOpenTime = DateTime.Now;
      }
    }

    private void contextMenuStripView_Closing(object sender, ToolStripDropDownClosingEventArgs e) {
      // Any close within half a second of opening is cancelled, whatever the reason for the close.
      if (DateTime.Now - _ContextMenuStripViewOpenTime < TimeSpan.FromSeconds(0.5)) {
        e.Cancel = true;
      }
    }

    private void contextMenuStripBrowser_Opening(object sender, CancelEventArgs e) {
      try {
        _NowWebSelectionLink = null;
        lock (_IESync) {
          if (_IE != null) {
            HtmlElement link = _IE.Document.GetElementFromPoint(webBrowser.PointToClient(Control.MousePosition));
            if (link != null) {
              if (link.TagName.ToLower().Equals("a")) {
                String url = link.GetAttribute("href");
                if (url != null && !url.StartsWith("cmd://")) {
                  _NowWebSelectionLink = url;
                }
              }
              // The element's COM object is released whether or not it was a link.
              Marshal.ReleaseComObject(link.DomElement);
            }
          }
        }

        bool enableTextSelection;
        String text = webBrowser.Document2.GetSelectionText(false);
        if (text != null) {
          // The trim removes line breaks, tabs, and both ASCII and full-width spaces from each
          // end.
          text = text.Trim(new char[] { '\r', '\n', '\t', ' ', '　' }).Trim();
        }
        if (String.IsNullOrEmpty(text)) {
          _NowWebSelectionText = null;
          _NowWebSelectionLine = null;
          enableTextSelection = false;
        } else {
          _NowWebSelectionText = text;
          if (text.Contains("\n")) {
            // _NowWebSelectionLine keeps only the first line of a multi-line selection, trimmed.
            _NowWebSelectionLine = text.Split('\n')[0].Trim();
          } else {
            _NowWebSelectionLine = text;
          }
          enableTextSelection = true;
        }

        if (_NowWebSelectionLink == null) {
          ToolStripMenuItemBrowserWEB検索Google.Text = "WEB検索　Google";
        } else {
          // When a link is under the pointer, the Google item changes its label and stays enabled
          // even with no text selected.
          ToolStripMenuItemBrowserWEB検索Google.Text = "WEB検索　GoogleでURLをチェック";
        }
        ToolStripMenuItemBrowserクリップボードへコピー_リンク先URL.Enabled = _NowWebSelectionLink != null;
        ToolStripMenuItemBrowserクリップボードへコピー_選択範囲.Enabled = enableTextSelection;
        ToolStripMenuItemBrowserWEB検索Amazon.Enabled = enableTextSelection;
        ToolStripMenuItemBrowserWEB検索Google.Enabled = enableTextSelection || _NowWebSelectionLink != null;
        ToolStripMenuItemBrowserツイート検索Twitter.Enabled = enableTextSelection;
        ToolStripMenuItemBrowserツイート検索ローカルキャッシュ全体.Enabled = enableTextSelection;
        ToolStripMenuItemBrowserツイート検索現在表示中の一覧.Enabled = enableTextSelection;
      } catch (Exception ex) {
        // Errors from the browser document are logged to file, and the menu opens with whatever
        // state was set before the error.
        Log.Add("contextMenuStripBrowser_Opening", ex.ToString(), LogType.Error | LogType.FILE);
      }
    }

    private void statusStrip_SizeChanged(object sender, EventArgs e) {
      try {
        // The message label is kept 50px narrower than the status strip. Any exception from the
        // resize is ignored.
        toolStripStatusLabelMessageB.Width = statusStrip.Width - 50;
      } catch { }
    }

    private void toolStrip_Paint(object sender, PaintEventArgs e) {
      try {
        // Fills only the invalidated area with _ToolStripBrush.
        e.Graphics.FillRectangle(_ToolStripBrush, e.ClipRectangle);
      } catch { }
    }

    private void toolStripComboBoxSearch_KeyDown(object sender, KeyEventArgs e) {
      if (e.KeyCode == Keys.Return) {
        // Enter in the search box runs the split button's current default search.
        toolStripSplitButtonSearch.PerformButtonClick();
      }
      // The debug button appears when a key is pressed while the box holds "*DEBUGMODE".
      if (toolStripComboBoxSearch.Text.Equals("*DEBUGMODE")) {
        toolStripButtonDEBUG.Visible = true;
      }
    }

    private void toolStripComboBoxSearchPlus_TextChanged(object sender, EventArgs e) {
      ToolStripMenuItem item = toolStripSplitButtonSearch.Tag as ToolStripMenuItem;
      // The language text is saved to the setting only while Twitter search is the split button's
      // selected search.
      if (item == ToolStripMenuItemTwitterで検索) {
        _Setting.SearchTwitterLanguage = toolStripComboBoxSearchPlus.Text;
      }
    }
  }
}
