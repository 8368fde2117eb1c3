/*
 * Describes one edit band by an id, an action, begin and end values and an offset, all plain
 * read-write fields. The parameterless constructor yields id 0, action Offset and zeros elsewhere,
 * and the copy constructor builds a new instance from another band's values.
 */
using BrireTo.SelmeVex.VelmeRa.Core;
using BrireTo.SelmeVex.VelmeRa.Interface;
using System;

namespace BrireTo.SelmeVex.VelmeRa.MetaData
{
    public class EditBandInfo : IEditBandInfo
    {
        private int _id;
        private EditBandAction _action;
        private int _begin;
        private int _end;
        private int _offset;


        public int Id { get { return _id; } set { _id = value; } }
        public EditBandAction Action { get { return _action; } set { _action = value; } }
        public int Begin { get { return _begin; } set { _begin = value; } }
        public int End { get { return _end; } set { _end = value; } }
        public int Offset { get { return _offset; } set { _offset = value; } }


        public EditBandInfo() :
        this(0, EditBandAction.Offset, 0, 0, 0)
        {
        }
        /// <summary>
        /// Throws NullReferenceException when src is null, because its properties are read before
        /// this constructor's body runs.
        /// </summary>
        public EditBandInfo(EditBandInfo src) :
            this(src.Id, src.Action, src.Begin, src.End, src.Offset)
        {
        }
        public EditBandInfo(
            int id,
            EditBandAction action,
            int begin,
            int end,
            int offset)
        {
            _id = id;
            _action = action;
            _begin = begin;
            _end = end;
            _offset = offset;
        }
    }
}
