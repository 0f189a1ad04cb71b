/*
 * Bundles a background transfer request with a copy of the chapter it downloads and that chapter's
 * list box index.
 */
using DBDataContext;
using Microsoft.Phone.BackgroundTransfer;
using DBDataContext.Model;

namespace RenvaVel.Model
{
    public struct DownloadAction
    {
        private BackgroundTransferRequest _request;
        private Chapter _chapter;
        private int _indexFromListBox;

        public BackgroundTransferRequest Request
        {
            get { return _request; }
            // A null assignment is ignored, so the previous request is kept.
            set { if (value != null) _request = value; }
        }

        public Chapter Chapter
        {
            get { return _chapter; }
            set
            {
                // Stores a fresh Chapter filled with five fields of the value, so later edits to
                // the caller's object don't reach it; null leaves an empty Chapter.
                _chapter = new Chapter();
                SetValueForChapter(value);
            }
        }

        public int IndexFromListBox
        {
            set { _indexFromListBox = value; }
            get { return _indexFromListBox; }
        }


        public void SetValueForChapter(Chapter value)
        {
            // Writes into the current _chapter in place; null input changes nothing.
            if (value != null)
            {
                _chapter._mangaId = value._mangaId;
                _chapter.ChapterId = value.ChapterId;
                _chapter.ChapterFileLink = value.ChapterFileLink;
                _chapter.ChapterFileName = value.ChapterFileName;
                _chapter.ChapterName = value.ChapterName;
            }
        }
    }
}
